namespace Lanrafen.Trek.Providers.Sqlite;

/// <summary>The native SQLite library the driver runs on.</summary>
internal static class SqliteNativeLibrary
{
    /// <summary>The library Microsoft.Data.Sqlite bundles.</summary>
    private const string Bundled = "e_sqlite3";

    /// <summary>
    /// The name of the native library in use when it is not the bundled one; <see langword="null"/> for the
    /// bundled library, and before any library has been loaded.
    /// </summary>
    public static string? Description
    {
        get
        {
            try
            {
                string name = SQLitePCL.raw.GetNativeLibraryName();
                return name == Bundled ? null : name;
            }
            catch (Exception)
            {
                // SQLitePCL throws a plain Exception when no provider is set: the driver has not loaded a
                // library yet, or failed to.
                return null;
            }
        }
    }
}
