/*
 * Parses a one-line formula in x by recursive descent. In the same pass it builds a closure that
 * evaluates the formula for any x, plus LaTeX and MathML renderings. Parse first maps a few
 * Unicode operator symbols to ASCII. Sum, Product, Unary and Atom then call each other in
 * precedence order, and Combine joins their results. Any syntax problem surfaces as a
 * FormatException carrying a message.
 */
using System.Globalization;

namespace ClassNote.Desktop.Services;

internal sealed record MathExpression(Func<double, double> Evaluate, string Latex, string MathMl)
{
    public static MathExpression Parse(string source)
    {
        // The 240-character limit is checked before replacement, so π counts as one character
        // though it becomes pi.
        if (source.Trim().Length == 0 || source.Length > 240)
        {
            throw new FormatException("每行需要 1–240 个字符。");
        }
        return new Parser(source.Replace("−", "-").Replace("×", "*").Replace("÷", "/").Replace("π", "pi")).Parse();
    }

    private sealed class Parser
    {
        private readonly string input;
        private int index;

        public Parser(string input) => this.input = input;
        /// <summary>
        /// Advances index past whitespace and returns '\0' at end of input.
        /// </summary>
        private char Next
        {
            get
            {
                while (index < input.Length && char.IsWhiteSpace(input[index])) index++;
                return index < input.Length ? input[index] : '\0';
            }
        }

        private bool Take(char expected)
        {
            if (Next != expected) return false;
            index++;
            return true;
        }

        public MathExpression Parse()
        {
            var result = Sum();
            // The index check catches an embedded '\0' character, which Next reports the same as
            // end of input.
            if (Next != '\0' || index < input.Length)
            {
                throw new FormatException("含无法读取的字符。");
            }
            return result;
        }

        private MathExpression Sum()
        {
            var value = Product();
            while (Next is '+' or '-')
            {
                char op = Next;
                index++;
                value = Combine(value, op, Product());
            }
            return value;
        }

        private MathExpression Product()
        {
            var value = Unary();
            while (true)
            {
                char op = Next;
                if (op is '*' or '/')
                {
                    index++;
                    value = Combine(value, op, Unary());
                }
                else if (char.IsAsciiLetter(op) || op == '(')
                {
                    // Implicit multiplication: a letter or '(' right after an operand multiplies,
                    // so 2x, 2pi and 3(x+1) are products. By contrast, x2 stops here and Parse
                    // rejects the trailing 2.
                    value = Combine(value, '*', Unary());
                }
                else break;
            }
            return value;
        }

        /// <summary>
        /// A sign's operand is another Unary, so -x^2 evaluates as -(x^2). The exponent is also a
        /// Unary, which makes 2^3^2 right-associative (2^9 = 512) and allows 2^-1.
        /// </summary>
        private MathExpression Unary()
        {
            if (Take('+')) return Unary();
            if (Take('-'))
            {
                var term = Unary();
                return new(x => -term.Evaluate(x), "-" + term.Latex, $"<mrow><mo>−</mo>{term.MathMl}</mrow>");
            }
            var value = Atom();
            return Take('^') ? Combine(value, '^', Unary()) : value;
        }

        private MathExpression Atom()
        {
            if (Take('('))
            {
                var inside = Sum();
                RequireClose();
                // Parentheses change only the renderings. Combine adds no grouping of its own, so
                // these kept parentheses are what preserve precedence in the LaTeX and MathML
                // output.
                return new(inside.Evaluate, $@"\left({inside.Latex}\right)", $"<mrow><mo>(</mo>{inside.MathMl}<mo>)</mo></mrow>");
            }

            if (char.IsAsciiLetter(Next))
            {
                int begin = index;
                while (index < input.Length && char.IsAsciiLetter(input[index])) index++;
                // The name is the maximal run of ASCII letters, lowercased, so sinx is one unknown
                // name while SIN(X) is accepted.
                string name = input[begin..index].ToLowerInvariant();
                if (name == "x") return new(x => x, "x", "<mi>x</mi>");
                if (name == "pi") return new(_ => Math.PI, @"\pi", "<mi>π</mi>");
                if (name == "e") return new(_ => Math.E, "e", "<mi>e</mi>");
                // ln is the natural logarithm and log is base 10; arguments out of domain, such as
                // sqrt(-1), give NaN at evaluation rather than an error.
                Func<double, double> function = name switch
                {
                    "sin" => Math.Sin, "cos" => Math.Cos, "tan" => Math.Tan,
                    "exp" => Math.Exp, "ln" => Math.Log, "log" => Math.Log10,
                    "sqrt" => Math.Sqrt, "abs" => Math.Abs, "floor" => Math.Floor,
                    "ceil" => Math.Ceiling, "asin" => Math.Asin, "acos" => Math.Acos, "atan" => Math.Atan,
                    _ => throw new FormatException($"未知函数 {name}。")
                };
                if (!Take('(')) throw new FormatException("请用括号括起函数参数。");
                var argument = Sum();
                RequireClose();
                string latex = name switch
                {
                    "sqrt" => @"\sqrt{" + argument.Latex + "}",
                    "abs" => @"\left|" + argument.Latex + @"\right|",
                    _ => @"\operatorname{" + name + @"}\left(" + argument.Latex + @"\right)"
                };
                string mathMl = name == "sqrt"
                    ? $"<msqrt>{argument.MathMl}</msqrt>"
                    : $"<mrow><mi>{name}</mi><mo>(</mo>{argument.MathMl}<mo>)</mo></mrow>";
                return new(x => function(argument.Evaluate(x)), latex, mathMl);
            }

            // Reading Next skips leading whitespace before the digit scan. An empty scan, as at an
            // operator or ')', fails TryParse, and so does 1.2.3. Exponents are not digits, so 1e3
            // reads as 1·e and then fails on the trailing 3.
            _ = Next;
            int start = index;
            while (index < input.Length && (char.IsAsciiDigit(input[index]) || input[index] == '.')) index++;
            string text = input[start..index];
            if (!double.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double number) ||
                !double.IsFinite(number))
            {
                throw new FormatException("此处应为数值、x、常量或函数。");
            }
            // The renderings keep the digits as typed, e.g. .5 stays .5.
            return new(_ => number, text, $"<mn>{text}</mn>");
        }

        private void RequireClose()
        {
            if (!Take(')')) throw new FormatException("缺少右括号。");
        }

        /// <summary>
        /// Any op other than ^, /, * or + falls through to subtraction.
        /// </summary>
        private static MathExpression Combine(MathExpression l, char op, MathExpression r) => op switch
        {
            '^' => new MathExpression(x => Math.Pow(l.Evaluate(x), r.Evaluate(x)), $"{{{l.Latex}}}^{{{r.Latex}}}", $"<msup>{l.MathMl}{r.MathMl}</msup>"),
            '/' => new MathExpression(x => l.Evaluate(x) / r.Evaluate(x), $@"\frac{{{l.Latex}}}{{{r.Latex}}}", $"<mfrac>{l.MathMl}{r.MathMl}</mfrac>"),
            '*' => new MathExpression(x => l.Evaluate(x) * r.Evaluate(x), l.Latex + @"\cdot " + r.Latex, $"<mrow>{l.MathMl}<mo>·</mo>{r.MathMl}</mrow>"),
            '+' => new MathExpression(x => l.Evaluate(x) + r.Evaluate(x), l.Latex + "+" + r.Latex, $"<mrow>{l.MathMl}<mo>+</mo>{r.MathMl}</mrow>"),
            _ => new MathExpression(x => l.Evaluate(x) - r.Evaluate(x), l.Latex + "-" + r.Latex, $"<mrow>{l.MathMl}<mo>−</mo>{r.MathMl}</mrow>")
        };
    }
}
