/*
 * Computes a productivity score from productive and unproductive hours.
 */
namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

public class ProductivityScore
{
    public static decimal Get(double productiveHours, double unproductiveHours)
    {
        // Casting a NaN or infinite double to decimal throws OverflowException.
        return Get((decimal)productiveHours, (decimal)unproductiveHours);
    }

    public static decimal Get(decimal productiveHours, decimal unproductiveHours)
    {
        decimal activityHours = productiveHours + unproductiveHours;
        // The score is productive hours times the productive share, p*p/(p+u). For example, p=6
        // and u=2 give 36/8 = 4.5. Zero total hours returns 0 rather than dividing by zero.
        return activityHours == 0 ? 0 : productiveHours * productiveHours / activityHours;
    }
}
