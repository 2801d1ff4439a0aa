namespace Application.Helpers
{
    /// <summary>
    /// Encodes a transaction id for the T0dTUY4zM query value of receipt links, and decodes it back.
    /// </summary>
    public static class EncoderAndDecoderKey
    {
        /// <summary>
        /// mode is "Encode" or "Decode"; a value that does not decode, or another mode, gives null.
        /// </summary>
        public static string? EncoderAndDecoder(string text, string mode)
        {
            return mode switch
            {
                "Encode" => AppWebExtension.Base64UrlEncode(text),
                "Decode" => AppWebExtension.Base64UrlDecode(text),
                _ => null
            };
        }
    }
}
