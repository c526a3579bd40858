namespace TSAddinInCS
{
    /// <summary>
    /// A font face name found in a metafile and the file offset where that name is stored.
    /// </summary>
    class MetafileFontOffset
    {
        public MetafileFontOffset(string fontName, long offset)
        {
            FontName = fontName;
            Offset = offset;
        }

        public string FontName { get; private set; }

        public long Offset { get; private set; }
    }
}
