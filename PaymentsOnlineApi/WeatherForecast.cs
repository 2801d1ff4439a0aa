/*
 * Plain data holder for a date, a Celsius temperature and a summary.
 */
namespace PaymentsOnline.Api;

public class WeatherForecast
{
    public DateOnly Date { get; set; }

    public int TemperatureC { get; set; }

    public string Summary { get; set; }
}
