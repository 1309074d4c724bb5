using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;

internal static class App {
    public const string Host = "203.0.113.10";
    public const string Key = "SERVER_PUBLIC_KEY_PLACEHOLDER";
    public const string PayloadHash = BuildInfo.NativeExeHash;
    public static readonly string ConfigName = "rustdesk-host=" + Host + ",key=" + Key + ",relay=" + Host + ",.exe";
    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try {
            if (args.Length == 2 && args[0] == "--render-preview") {
                using (Launcher l = new Launcher()) { l.CreateControl(); using (Bitmap b = new Bitmap(l.Width, l.Height)) { l.DrawToBitmap(b, new Rectangle(Point.Empty, b.Size)); b.Save(args[1], System.Drawing.Imaging.ImageFormat.Png); } }
                return 0;
            }
            if (args.Length == 2 && args[0] == "--verify-package") {
                string p = Extract(args[1]);
                File.WriteAllText(Path.Combine(args[1], "verification.txt"),
                    "payload_sha256=" + Hash(p) + "\r\n" +
                    "host=" + Host + "\r\npublic_key=" + Key + "\r\nrelay=" + Host + ":21117\r\npassword_embedded=false\r\n", System.Text.Encoding.UTF8);
                return 0;
            }
            if (args.Length == 1 && args[0] == "--install-elevated") return Install();
            if (args.Length != 0) throw new Exception("Неизвестный параметр запуска.");
            Application.Run(new Launcher());
            return 0;
        } catch (Exception exception) {
            if (args.Length > 0 && args[0] == "--verify-package") return 2;
            MessageBox.Show(exception.Message, "MELSAVIA", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
    static string Hash(string path) {
        using (FileStream f = File.OpenRead(path)) using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
    }
    public static string Extract(string dir) {
        dir = Path.GetFullPath(dir);
        Directory.CreateDirectory(dir);
        for (DirectoryInfo d = new DirectoryInfo(dir); d != null; d = d.Parent)
            if ((d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Папка программы перенаправлена. Выберите обычную папку.");
        Dictionary<string,string> expected = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("RustDeskPackage.sha256"))) {
            string line;
            while ((line = reader.ReadLine()) != null) { int tab = line.IndexOf('\t'); if (tab > 0) expected.Add(line.Substring(tab + 1), line.Substring(0, tab)); }
        }
        using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("RustDeskPackage.zip"))
        using (ZipArchive archive = new ZipArchive(resource, ZipArchiveMode.Read)) {
            foreach (ZipArchiveEntry entry in archive.Entries) {
                string relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                string target = Path.GetFullPath(Path.Combine(dir, relative));
                if (!target.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !expected.ContainsKey(entry.FullName)) throw new IOException("Недопустимый путь в пакете RustDesk.");
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                for (DirectoryInfo d = new DirectoryInfo(Path.GetDirectoryName(target)); d != null; d = d.Parent)
                    if ((d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Папка RustDesk перенаправлена.");
                if (File.Exists(target)) {
                    if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0 || Hash(target) != expected[entry.FullName]) throw new IOException("Файл RustDesk изменён. Проверьте и удалите его вручную: " + target);
                    continue;
                }
                string temp = Path.Combine(Path.GetDirectoryName(target), Guid.NewGuid().ToString("N") + ".tmp");
                try {
                    using (Stream input = entry.Open()) using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) input.CopyTo(output);
                    if (Hash(temp) != expected[entry.FullName]) throw new IOException("Проверка пакета RustDesk не пройдена.");
                    File.Move(temp, target);
                } finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }
        string exe = Path.Combine(dir, ConfigName);
        if (File.Exists(exe)) {
            if ((File.GetAttributes(exe) & FileAttributes.ReparsePoint) != 0 || Hash(exe) != PayloadHash) throw new IOException("Настроенный файл RustDesk был изменён: " + exe);
        } else File.Copy(Path.Combine(dir, "rustdesk.exe"), exe);
        using (Stream license = Assembly.GetExecutingAssembly().GetManifestResourceStream("RustDesk-LICENSE.txt")) using (FileStream output = File.Create(Path.Combine(dir, "RustDesk-LICENSE.txt"))) license.CopyTo(output);
        return exe;
    }
    public static string PortablePath() {
        return Extract(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELSAVIA", "rustdesk-1.4.9"));
    }
    public static void Open(string exe) {
        ProcessStartInfo p = new ProcessStartInfo(exe);
        p.UseShellExecute = true;
        p.WorkingDirectory = Path.GetDirectoryName(exe);
        Process.Start(p);
    }
    static string InstalledPath() {
        foreach (string root in new[]{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)}) {
            string candidate = Path.Combine(root, "RustDesk", "rustdesk.exe");
            if (File.Exists(candidate)) return Path.GetFullPath(candidate);
        }
        throw new IOException("RustDesk не найден после установки. Проверьте установку и повторите.");
    }
    static void RunAndWait(string file, string args, int timeout) {
        ProcessStartInfo p = new ProcessStartInfo(file, args);
        p.UseShellExecute = false;
        p.CreateNoWindow = true;
        p.WorkingDirectory = Path.GetDirectoryName(file);
        using (Process process = Process.Start(p)) {
            if (!process.WaitForExit(timeout)) throw new Exception("Операция не завершилась вовремя. Проверьте состояние RustDesk; процесс не был принудительно остановлен.");
            if (process.ExitCode != 0) throw new Exception("RustDesk завершил настройку с ошибкой " + process.ExitCode + ".");
        }
    }
    static int Install() {
        WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator)) throw new Exception("Для установки нужны права администратора.");
        string portable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELSAVIA", "rustdesk-1.4.9");
        string exe = Extract(portable);
        RunAndWait(exe, "--silent-install", 120000);
        string installed = InstalledPath();
        if (Hash(installed) != PayloadHash || Hash(Path.Combine(Path.GetDirectoryName(installed), "librustdesk.dll")) != BuildInfo.NativeDllHash) throw new Exception("Установленный RustDesk не совпадает с проверенным пакетом. Настройки не применены.");
        RunAndWait(installed, "--config \"" + ConfigName + "\"", 30000);
        return 0;
    }
    public static void InstallFromUi() {
        ProcessStartInfo p = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "--install-elevated");
        p.UseShellExecute = true; p.Verb = "runas";
        using (Process process = Process.Start(p)) {
            if (!process.WaitForExit(180000)) throw new Exception("Установка ещё выполняется. Дождитесь её завершения.");
            if (process.ExitCode != 0) throw new Exception("Установка не завершена. Настройки можно проверить в RustDesk → Настройки → Сеть.");
        }
        Open(InstalledPath());
    }
}

internal sealed class Launcher : Form {
    Button portable = new Button();
    Button install = new Button();
    Label status = new Label();
    public Launcher() {
        Text = "MELSAVIA";
        Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        ClientSize = new Size(550, 366);
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = Color.FromArgb(23, 35, 38);
        ForeColor = Color.FromArgb(232, 241, 240);
        Font = new Font("Segoe UI", 10F);
        PictureBox logo = new PictureBox();
        logo.Location = new Point(28, 24); logo.Size = new Size(56, 56); logo.Image = Icon.ToBitmap(); logo.SizeMode = PictureBoxSizeMode.Zoom;
        Controls.Add(logo);
        AddLabel("MELSAVIA", 100, 26, 420, 31, 17, true);
        AddLabel("Удалённая помощь · RustDesk 1.4.9", 101, 61, 420, 25, 10, false);
        AddLabel("Ваш сервер: 203.0.113.10", 28, 109, 494, 28, 12, true);
        AddLabel("Новый ключ сервера уже включён в пакет.", 28, 142, 494, 26, 10, false);
        portable.Text = "Запустить без установки"; portable.SetBounds(28, 191, 494, 42);
        install.Text = "Установить и настроить"; install.SetBounds(28, 243, 494, 42);
        foreach (Button b in new[] { portable, install }) {
            b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0;
            b.BackColor = Color.FromArgb(112, 227, 213); b.ForeColor = Color.FromArgb(15, 32, 35);
            b.Font = new Font("Segoe UI", 11F, FontStyle.Bold); b.Cursor = Cursors.Hand; Controls.Add(b);
        }
        AddLabel("Постоянный пароль: RustDesk → Настройки → Безопасность.\nДля доступа после перезагрузки выберите установку.", 28, 297, 494, 45, 9, false);
        status.SetBounds(28, 344, 494, 20); status.Font = new Font("Segoe UI", 8F); Controls.Add(status);
        portable.Click += delegate { Perform(delegate {
            if (Process.GetProcessesByName("rustdesk").Length > 0 && MessageBox.Show("RustDesk уже запущен. Если он использует старый ключ, завершите его вручную и повторите запуск. Продолжить открытие?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
            App.Open(App.PortablePath()); status.Text = "Открыт RustDesk. Проверьте статус готовности соединения."; }); };
        install.Click += delegate { if (MessageBox.Show("Установить RustDesk как службу и настроить сервер TORVIREX? Это может прервать текущие подключения RustDesk.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) Perform(delegate { App.InstallFromUi(); status.Text = "Настройки отправлены в RustDesk. Проверьте готовность соединения."; }); };
    }
    void AddLabel(string text, int x, int y, int w, int h, float size, bool bold) { Label l = new Label(); l.Text = text; l.Location = new Point(x, y); l.Size = new Size(w, h); l.Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular); Controls.Add(l); }
    void Perform(Action action) {
        portable.Enabled = install.Enabled = false; UseWaitCursor = true;
        try { action(); }
        catch (Win32Exception exception) { MessageBox.Show(exception.NativeErrorCode == 1223 ? "Установка отменена пользователем." : exception.Message, Text); }
        catch (Exception exception) { MessageBox.Show(exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { UseWaitCursor = false; portable.Enabled = install.Enabled = true; }
    }
}
