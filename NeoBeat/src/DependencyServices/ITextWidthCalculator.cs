/*
 * Contract measuring a string's width and height for a given font size.
 */
namespace NeoBeat.DependencyServices
{
    public interface ITextWidthCalculator
    {
        double CalculateWidth(string text, float fontSize);

        double CalculateHeight(string text, float fontSize);
    }
}
