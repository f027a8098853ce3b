namespace SyleMex
{
    /// <summary>
    /// The names the program goes by where a short, fixed name is needed: in HTTP requests it makes, in folder
    /// names and in file names.
    /// </summary>
    public static class Product
    {
        /// <summary>The program's short name, without spaces: <c>HiNC-2025</c>.</summary>
        public const string ShortName = "HiNC-2025";
    }
}
