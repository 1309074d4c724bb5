internal static class BuildInfo {
    public const string NativeExeHash = "3ccd9d5e1f14d1013d12e79c8426a07cc057510fe6d6676309771f03db2bfbdd";
    public const string NativeDllHash = "e301faa89ff987bfde010ef286e9b90a9a251a77f1d843d71c370b58f3970f02";
}
