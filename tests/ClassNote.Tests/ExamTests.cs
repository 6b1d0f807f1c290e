/*
 * Checks MathExpression.Parse in two ways. Valid sources must give exact LaTeX and MathML strings
 * and the right Evaluate value at x = 3. Malformed sources must throw a FormatException whose
 * message contains the expected reason.
 */
namespace ClassNote.Tests;

// The math lab's parser: the LaTeX and MathML it shows and copies, and the values it plots.
public class ExamTests
{
    [Theory]
    [InlineData("2x + 1", @"2\cdot x+1", "<mrow><mrow><mn>2</mn><mo>·</mo><mi>x</mi></mrow><mo>+</mo><mn>1</mn></mrow>", 7)]
    [InlineData("-x^2", @"-{x}^{2}", "<mrow><mo>−</mo><msup><mi>x</mi><mn>2</mn></msup></mrow>", -9)]
    [InlineData("2^-1", @"{2}^{-1}", "<msup><mn>2</mn><mrow><mo>−</mo><mn>1</mn></mrow></msup>", .5)]
    [InlineData("2^3^2", @"{2}^{{3}^{2}}", "<msup><mn>2</mn><msup><mn>3</mn><mn>2</mn></msup></msup>", 512)]
    [InlineData("8-3-2", "8-3-2", "<mrow><mrow><mn>8</mn><mo>−</mo><mn>3</mn></mrow><mo>−</mo><mn>2</mn></mrow>", 3)]
    [InlineData("sqrt(x+1)/2", @"\frac{\sqrt{x+1}}{2}", "<mfrac><msqrt><mrow><mi>x</mi><mo>+</mo><mn>1</mn></mrow></msqrt><mn>2</mn></mfrac>", 1)]
    public void PowersAndSignsFollowPrecedence(string source, string latex, string mathMl, double atThree)
    {
        var expression = MathExpression.Parse(source);
        Assert.Equal(latex, expression.Latex);
        Assert.Equal(mathMl, expression.MathMl);
        // The rows pin right-associative powers (2^3^2 = 2^9 = 512), left-associative subtraction
        // (8-3-2 = 3) and unary minus binding looser than ^ (-x^2 at 3 is -9). They are compared
        // to 12 digits.
        Assert.Equal(atThree, expression.Evaluate(3), 12);
    }

    [Theory]
    [InlineData("   ", "每行需要")]
    [InlineData("sinx", "未知函数 sinx")]
    [InlineData("sin x", "请用括号")]
    [InlineData("(x+1", "缺少右括号")]
    [InlineData("1.2.3", "此处应为")]
    [InlineData("x $", "无法读取")]
    public void BadInputIsRefusedWithItsReason(string source, string reason)
    {
        Assert.Contains(reason, Assert.Throws<FormatException>(() => MathExpression.Parse(source)).Message);
    }
}
