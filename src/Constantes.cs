namespace KraftSalesBusiness
{
    /// <summary>
    /// Charset values.
    /// </summary>
    public enum Charset
    {
        /// <summary>
        /// ISO 8859-1 charset.
        /// </summary>
        ISO_8859_1,
        /// <summary>
        /// ISO 8859-8 charset.
        /// </summary>
        ISO_8859_8,
        /// <summary>
        /// UTF-8 charset.
        /// </summary>
        UTF_8
    }

    /// <summary>
    /// HttpContentType values.
    /// </summary>
    public enum ContentType
    {
        /// <summary>
        /// Text\XML content type.
        /// </summary>
        TextXml,
        /// <summary>
        /// Json content type.
        /// </summary>
        Json,
        /// <summary>
        /// Soap\XML content type.
        /// </summary>
        SoapXml
    }
}
