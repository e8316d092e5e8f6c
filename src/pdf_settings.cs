namespace PdfSharp
{
    /// <summary>
    /// Settings read by readgsub.parse_gsub and hindi.process_text. An empty OpenTypeScript takes
    /// the font's first script, and "default" is the script's default language system.
    /// </summary>
    class pdf_settings
    {
        static public bool UseHarfBuzz = false;
        static public bool ParseArabic = false;
        static public bool ParseHebrew = false;
        static public string OpenTypeScript = "";
        static public string OpenTypeLanguageSystem = "default";
    }
}
