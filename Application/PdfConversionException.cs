/// <summary>
/// Carries a PDF conversion failure with a message and the exception that caused it.
/// </summary>
public class PdfConversionException : Exception
{
    public PdfConversionException(string message, Exception innerException) : base(message, innerException) { }
}
