/*
 * Score is the productive hours weighted by the productive share, p²/(p+u). For example, 6
 * productive and 2 unproductive hours give 36/8 = 4.5. A zero total returns 0 rather than
 * dividing.
 */
namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

public class ProductivityScore
{
    public static decimal Get(double productiveHours, double unproductiveHours) => Get((decimal)productiveHours, (decimal)unproductiveHours);

    public static decimal Get(decimal productiveHours, decimal unproductiveHours)
    {
        var totalHours = productiveHours + unproductiveHours;

        return totalHours == 0m ? 0m : productiveHours * productiveHours / totalHours;
    }
}
