/*
 * Extension that turns any object into a string: null stays null, IFormattable values use the
 * current culture with the default format, and anything else uses ToString.
 */
namespace Infrastructure.Helpers
{
    public static class GuardChecker
    {
        public static string ObjectToString(this Object? value)
        {
            if (value == null)
            {
                return null;
            }
            if (value is IFormattable)
            {
                return ((IFormattable)value).ToString(null, System.Globalization.CultureInfo.CurrentCulture);
            }
            else
            {
                return value.ToString();
            }
        }
    }
}
