/*
 * Turns an infix arithmetic string into a tree of Expression nodes that can later be evaluated
 * against a dictionary of variable values. Parse removes spaces and splits the text into tokens by
 * matching the regular expressions in _associations. It turns each token into a node, then rejects
 * bad input using the neighbour table _legalSequences and a parenthesis count. It then repeatedly
 * picks the highest-ranked unbound operator or function in the innermost group, binds its
 * neighbours as operands and removes them from the flat list, until one root node remains.
 * Variables are written in braces, such as {width}, and the tree reports their names through
 * GetVariablesNames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Synevan.Parameters
{
    public static class ExpressionParser
    {
        /// <summary>
        /// Maps each pattern to its compiled Regex and the payload CreateExpression turns into a
        /// node: an ExpressionType for operands and parentheses, a char for binary operators, or a
        /// DMathDelegate for functions. The patterns are anchored and no token can match two of
        /// them, so the first match found is the only one.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<Regex, object>> _associations;
        /// <summary>
        /// Six-by-six table indexed by the GetTypeIndex of a token (row) and of the token after it
        /// (column); 1 means the pair may stand side by side. Read only by SequenceCheck.
        /// </summary>
        private static readonly int[,] _legalSequences;

        /// <summary>
        /// Null is never produced from text; the parser creates it to stand for a missing neighbour
        /// at either end of the list.
        /// </summary>
        public enum ExpressionType
        {
            Variable = 0,
            Numeric = 1,
            Function = 2,
            Binary = 3,
            LeftParenthesis = 4,
            RightParenthesis = 5,
            Null = 6
        }

        /// <summary>
        /// A node of the parsed tree. Operand nodes are bound as soon as they are made from tokens.
        /// Operators and functions stay unbound while they sit in the parser's flat list and become
        /// bound, with their operand nodes attached, when CollapseExpression reduces them. IsBound
        /// therefore marks a node that already stands for a complete value.
        /// </summary>
        public class Expression : ICloneable
        {
            /// <summary>
            /// Signature of the one-argument Math functions registered as function tokens.
            /// </summary>
            public delegate double DMathDelegate(double operand);

            public char Operator;
            public readonly ExpressionType Type;
            /// <summary>
            /// Set only by Bind; the parser's ranking treats a bound neighbour as a finished
            /// operand.
            /// </summary>
            public bool IsBound;

            private Expression _operand1;
            private Expression _operand2;
            private DMathDelegate MathOp;
            private string _variable = string.Empty;
            private double _value = double.NaN;

            public Expression(ExpressionType type)
            {
                Type = type;
            }

            public Expression(DMathDelegate mathOp)
            {
                Type = ExpressionType.Function;
                MathOp = mathOp;
            }

            public Expression(char mathOp)
            {
                Type = ExpressionType.Binary;
                Operator = mathOp;
            }

            /// <summary>
            /// Stores the arguments according to Type through InnerBind and marks the node bound;
            /// parenthesis and Null nodes ignore the arguments but are still marked bound.
            /// </summary>
            public void Bind(params object[] arguments)
            {
                InnerBind(arguments);

                IsBound = true;
            }

            /// <summary>
            /// Children are evaluated through Evaluate rather than InnerEvaluate, so the same final
            /// step applies at every level of the tree.
            /// </summary>
            public double Evaluate(IDictionary<string, double> context)
            {
                var result = InnerEvaluate(context);
                return !(Math.Abs(result) <= double.MinValue) ? result : 0;
            }

            /// <summary>
            /// Maps the node to its row and column in _legalSequences: 0 operand, 1 binary operator
            /// other than minus, 2 minus, 3 function, 4 opening and 5 closing parenthesis. Minus
            /// has its own index because it may also be a sign, so 2*-3 passes while 2*+3 does not.
            /// Any other type, including Null, falls to 5.
            /// </summary>
            public int GetTypeIndex()
            {
                if (Type == ExpressionType.Numeric || Type == ExpressionType.Variable)
                    return 0;
                if ((Type == ExpressionType.Binary) && (Operator == '-'))
                    return 2;
                if (Type == ExpressionType.Binary)
                    return 1;
                if (Type == ExpressionType.Function)
                    return 3;
                if (Type == ExpressionType.LeftParenthesis)
                    return 4;
                return 5;
            }

            /// <summary>
            /// Applied to the first node: a leading minus is allowed because it is read as a sign,
            /// while any other binary operator or a closing parenthesis throws.
            /// </summary>
            public void BeginCheck()
            {
                if (Type == ExpressionType.RightParenthesis)
                    throw new ApplicationException(
                        "AXLibrary: The expression cannot begin with a closing parenthesis.");
                if ((Type == ExpressionType.Binary) && (Operator != '-'))
                    throw new ApplicationException("AXLibrary: The expression cannot being with a binary operator.");
            }

            /// <summary>
            /// Applied to the last node: the text must end with an operand or a closing
            /// parenthesis.
            /// </summary>
            public void EndCheck()
            {
                if (Type == ExpressionType.LeftParenthesis)
                    throw new ApplicationException("AXLibrary: The expression cannot end with an opening parenthesis.");
                if ((Type == ExpressionType.Binary) || (Type == ExpressionType.Function))
                    throw new ApplicationException(
                        "AXLibrary: The expression cannot end with an operator or function of any kind.");
            }

            /// <summary>
            /// Names come in depth-first, left-to-right order with repeats kept, so {a}*{a}+{b}
            /// gives a, a, b.
            /// </summary>
            public IEnumerable<string> GetVariablesNames()
            {
                var list = new List<string>();
                GetVariables(list);
                return list;
            }

            #region ICloneable Members

            /// <summary>
            /// Deep-copies the subtree: operand nodes are cloned recursively, while the function
            /// delegate is shared. Parenthesis and Null nodes copy only Type, and because only Bind
            /// sets IsBound, the clone starts with it false.
            /// </summary>
            public object Clone()
            {
                var instance = new Expression(Type);
                switch (Type)
                {
                    case ExpressionType.Variable:
                        instance._variable = _variable;
                        break;
                    case ExpressionType.Numeric:
                        instance._value = _value;
                        break;
                    case ExpressionType.Function:
                        instance.MathOp = MathOp;
                        instance._operand1 = _operand1.Clone() as Expression;
                        break;
                    case ExpressionType.Binary:
                        instance.Operator = Operator;
                        instance._operand1 = _operand1.Clone() as Expression;
                        instance._operand2 = _operand2.Clone() as Expression;
                        break;
                }
                return instance;
            }

            #endregion

            /// <summary>
            /// Argument layout by Type: Variable takes a name string, Numeric a boxed double (a
            /// boxed int fails the unbox cast), Function one operand node, and Binary the left then
            /// the right operand node.
            /// </summary>
            private void InnerBind(params object[] arguments)
            {
                switch (Type)
                {
                    case ExpressionType.Variable:
                        _variable = (string) arguments[0];
                        break;
                    case ExpressionType.Numeric:
                        _value = (double) arguments[0];
                        break;
                    case ExpressionType.Function:
                        _operand1 = (Expression) arguments[0];
                        break;
                    case ExpressionType.Binary:
                        _operand1 = (Expression) arguments[0];
                        _operand2 = (Expression) arguments[1];
                        break;
                }
            }

            /// <summary>
            /// Variables are read from context by name, and the dictionary indexer throws if the
            /// name is missing. Division follows IEEE rules, so 1/0 gives infinity rather than an
            /// exception. Any operator other than the five handled here yields NaN.
            /// </summary>
            private double InnerEvaluate(IDictionary<string, double> context)
            {
                switch (Type)
                {
                    case ExpressionType.Variable:
                        return context[_variable];
                    case ExpressionType.Numeric:
                        return _value;
                    case ExpressionType.Function:
                        return MathOp(_operand1.Evaluate(context));
                    case ExpressionType.Binary:
                        switch (Operator)
                        {
                            case ',':
                            case '.':
                                break;
                            case '+':
                                return _operand1.Evaluate(context) + _operand2.Evaluate(context);
                            case '-':
                                return _operand1.Evaluate(context) - _operand2.Evaluate(context);
                            case '*':
                                return _operand1.Evaluate(context) * _operand2.Evaluate(context);
                            case '/':
                                return _operand1.Evaluate(context) / _operand2.Evaluate(context);
                            case '^':
                                return Math.Pow(_operand1.Evaluate(context), _operand2.Evaluate(context));
                        }
                        break;
                }
                return double.NaN;
            }

            /// <summary>
            /// Recurses through both operands; a leaf adds nothing unless it is a variable.
            /// </summary>
            private void GetVariables(IList<string> list)
            {
                if (Type == ExpressionType.Variable)
                {
                    list.Add(_variable);
                    return;
                }

                if (_operand1 != null)
                    _operand1.GetVariables(list);
                if (_operand2 != null)
                    _operand2.GetVariables(list);
            }
        }

        /// <summary>
        /// Fills both tables once. The order of the function names does not matter because each
        /// pattern covers the whole token, so ^log$ never matches log10.
        /// </summary>
        static ExpressionParser()
        {
            _legalSequences = new[,]
            {
                {0, 1, 1, 0, 0, 1},
                {1, 0, 1, 1, 1, 0},
                {1, 0, 1, 1, 1, 0},
                {1, 0, 1, 1, 1, 0},
                {1, 0, 1, 1, 1, 0},
                {0, 1, 1, 0, 0, 1}
            };

            _associations = new Dictionary<string, KeyValuePair<Regex, object>>();

            AddAssociation("^\\{[a-zA-Z_][a-zA-Z0-9_]*\\}$", ExpressionType.Variable);
            AddAssociation("^\\d+(\\.\\d+)?$", ExpressionType.Numeric);
            AddAssociation("^\\+$", '+');
            AddAssociation("^-$", '-');
            AddAssociation("^\\*$", '*');
            AddAssociation("^/$", '/');
            AddAssociation("^\\^$", '^');
            AddAssociation("^abs$", (Expression.DMathDelegate)Math.Abs);
            AddAssociation("^log$", (Expression.DMathDelegate)Math.Log);
            AddAssociation("^log10$", (Expression.DMathDelegate)Math.Log10);
            AddAssociation("^exp$", (Expression.DMathDelegate)Math.Exp);
            AddAssociation("^sin$", (Expression.DMathDelegate)Math.Sin);
            AddAssociation("^cos$", (Expression.DMathDelegate)Math.Cos);
            AddAssociation("^tan$", (Expression.DMathDelegate)Math.Tan);
            AddAssociation("^asin$", (Expression.DMathDelegate)Math.Asin);
            AddAssociation("^acos$", (Expression.DMathDelegate)Math.Acos);
            AddAssociation("^atan$", (Expression.DMathDelegate)Math.Atan);
            AddAssociation("^sinh$", (Expression.DMathDelegate)Math.Sinh);
            AddAssociation("^cosh$", (Expression.DMathDelegate)Math.Cosh);
            AddAssociation("^tanh$", (Expression.DMathDelegate)Math.Tanh);
            AddAssociation("^sqrt$", (Expression.DMathDelegate)Math.Sqrt);
            AddAssociation("^\\($", ExpressionType.LeftParenthesis);
            AddAssociation("^\\)$", ExpressionType.RightParenthesis);
        }

        /// <summary>
        /// Example: 2+3*{x} becomes the nodes 2, +, 3, *, {x}. The scan ranks + at 0 and * at 1, so
        /// * collapses first into a node over 3 and {x}, then + joins 2 with it, leaving one root.
        /// Only space characters are removed, so a tab fails in Tokenize. An empty or all-space
        /// string yields no nodes, and expressions[0] in SequenceCheck then throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static Expression Parse(string text)
        {
            var expressions = TokensToExpressions(Tokenize(text.Replace(" ", string.Empty).Trim()));
            SequenceCheck(expressions);
            ParenthesisCheck(expressions);

            // Strips parentheses that already enclose a single node, such as those around a bare
            // variable, before the first scan.
            RemoveExcessParenthesis(expressions);

            // A binary operator consumes both neighbours when it collapses; a function or a sign
            // consumes only the right one.
            while (expressions.Count > 1)
            {
                var i = DetermineHighestPrecedence(expressions);

                CollapseExpression(expressions, i);

                // Collapsing the last operator inside a group leaves (X); removing those
                // parentheses lets the next scan reach the enclosing group.
                RemoveExcessParenthesis(expressions);
            }

            return expressions[0];
        }

        #region private static methods

        /// <summary>
        /// The pattern string is the dictionary key, so registering the same pattern twice makes
        /// Dictionary.Add throw ArgumentException.
        /// </summary>
        private static void AddAssociation(string pattern, object parameter)
        {
            _associations.Add(pattern, new KeyValuePair<Regex, object>(new Regex(pattern), parameter));
        }

        /// <summary>
        /// Replaces the operator or function at index i with a bound node that holds its neighbours
        /// and removes the consumed neighbours from the list; a Null placeholder stands in for a
        /// missing neighbour at either end.
        /// </summary>
        private static void CollapseExpression(IList<Expression> expressions, int i)
        {
            var middle = expressions[i];
            var left = new Expression(ExpressionType.Null);
            var right = new Expression(ExpressionType.Null);

            if (i - 1 >= 0)
                left = expressions[i - 1];

            if (i + 1 < expressions.Count)
                right = expressions[i + 1];

            // A minus with no finished value on its left (start of text, after an operator, an
            // opening parenthesis or an unbound function) is a sign: -5 becomes the tree 0 - 5,
            // and only the right node is consumed.
            if ((middle.Type == ExpressionType.Binary) && (middle.Operator == '-') && (!left.IsBound) &&
                (left.Type != ExpressionType.RightParenthesis))
            {
                // subtraction with a leading minus sign
                var zero = new Expression(ExpressionType.Numeric);
                zero.Bind(0d);
                middle.Bind(zero, right);
                expressions.RemoveAt(i + 1);
            }
            else if (middle.Type == ExpressionType.Function)
            {
                middle.Bind(right);
                expressions.RemoveAt(i + 1);
            }
            else if (middle.Type == ExpressionType.Binary)
            {
                middle.Bind(left, right);
                // The right neighbour is removed first so that index i - 1 still points at the
                // left operand.
                expressions.RemoveAt(i + 1);
                expressions.RemoveAt(i - 1);
            }
        }

        /// <summary>
        /// Scans left to right, restarting at each opening parenthesis and stopping at the first
        /// closing one, so only the innermost group that closes first is searched. The strict
        /// greater-than keeps the leftmost of equal ranks, which makes every binary operator
        /// left-associative: 2^3^2 collapses as (2^3)^2 = 64, and 8-3-1 as (8-3)-1 = 4.
        /// </summary>
        private static int DetermineHighestPrecedence(IList<Expression> expressions)
        {
            var indexOfHighest = int.MinValue;
            var highestPrecedence = int.MinValue;

            for (var i = 0; i < expressions.Count; i++)
            {
                if (expressions[i].Type == ExpressionType.LeftParenthesis)
                {
                    indexOfHighest = int.MinValue;
                    highestPrecedence = int.MinValue;
                    continue;
                }
                if (expressions[i].Type == ExpressionType.RightParenthesis)
                    break;

                var currentPrecedence = DeterminePrecendence(expressions, i);
                if (currentPrecedence > highestPrecedence)
                {
                    indexOfHighest = i;
                    highestPrecedence = currentPrecedence;
                }
            }
            return indexOfHighest;
        }

        /// <summary>
        /// A bound node ranks int.MinValue and is never picked. A sign minus whose right neighbour
        /// is already bound ranks 4, then functions 3, ^ 2, * and / 1, + and - 0; operands and
        /// parentheses keep int.MinValue. So -2^2 gives (0-2)^2 = 4, and sqrt{x}^2 means
        /// (sqrt{x})^2. In -sin{x} the minus ranks 0 until sin has collapsed.
        /// </summary>
        private static int DeterminePrecendence(IList<Expression> expressions, int i)
        {
            var expr = expressions[i];
            var left = new Expression(ExpressionType.Null);
            var right = new Expression(ExpressionType.Null);

            if (i - 1 >= 0)
                left = expressions[i - 1];

            if (i + 1 < expressions.Count)
                right = expressions[i + 1];

            var currentPrecedence = int.MinValue;
            if (expr.IsBound)
                return currentPrecedence;

            if (expr.Type == ExpressionType.Function)
                currentPrecedence = 3;
            else if (expr.Type == ExpressionType.Binary)
            {
                var c = expr.Operator;
                if ((c == '-') && right.IsBound && !left.IsBound &&
                    (left.Type != ExpressionType.RightParenthesis))
                    currentPrecedence = 4;
                else if (c == '^')
                    currentPrecedence = 2;
                else if ((c == '*') || (c == '/'))
                    currentPrecedence = 1;
                else if ((c == '+') || (c == '-'))
                    currentPrecedence = 0;
            }
            return currentPrecedence;
        }

        /// <summary>
        /// Repeats right-to-left sweeps until a sweep removes nothing. A closing parenthesis right
        /// after an opening one drops both; one two places after drops the pair and keeps the node
        /// between. So ((2)) becomes (2) on the first sweep and 2 on the next, while (2+3) is left
        /// alone. The index steps back past removed entries so the sweep continues on the shifted
        /// list.
        /// </summary>
        private static void RemoveExcessParenthesis(IList<Expression> expressions)
        {
            var removed = true;
            while (removed)
            {
                removed = false;
                for (var i = expressions.Count - 1; i >= 0; i--)
                {
                    if (expressions[i].Type != ExpressionType.RightParenthesis)
                        continue;
                    if ((i > 0) && (expressions[i - 1].Type == ExpressionType.LeftParenthesis))
                    {
                        removed = true;
                        expressions.RemoveAt(i);
                        expressions.RemoveAt(i - 1);
                        i--;
                    }
                    else if ((i > 1) && (expressions[i - 2].Type == ExpressionType.LeftParenthesis))
                    {
                        removed = true;
                        expressions.RemoveAt(i);
                        expressions.RemoveAt(i - 2);
                        i -= 2;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one node per token, so node i always comes from token i. Numbers are parsed with
        /// the invariant culture, matching the '.' decimal point the numeric pattern accepts, and
        /// variables are stored without their braces; both are bound at once.
        /// </summary>
        private static List<Expression> TokensToExpressions(IList<string> tokens)
        {
            var expressions = new List<Expression>();

            for (var i = 0; i < tokens.Count; i++)
            {
                expressions.Add(CreateExpression(tokens[i]));
                if (expressions[i].Type == ExpressionType.Numeric)
                    expressions[i].Bind(
                        double.Parse(tokens[i], NumberStyles.Float, CultureInfo.InvariantCulture));
                else if (expressions[i].Type == ExpressionType.Variable)
                    expressions[i].Bind(tokens[i].Trim('{', '}'));
            }

            return expressions;
        }

        /// <summary>
        /// Greedy longest-match tokenizer: at each position it tries the longest remaining
        /// substring first and shrinks it until some pattern matches, then jumps past the match. In
        /// 12.5*{ab} the first token is 12.5 because 12.5* matches nothing, then * and {ab}.
        /// Because the longest match wins, log10 is one token rather than log followed by 10.
        /// </summary>
        private static List<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            for (var i = 0; i < text.Length; i++)
            {
                var found = false;
                for (var j = text.Length - i; (j > 0) && !found; j--)
                {
                    foreach (var keyValuePair in _associations)
                    {
                        if (!keyValuePair.Value.Key.IsMatch(text.Substring(i, j)))
                            continue;
                        found = true;
                        tokens.Add(text.Substring(i, j));
                        // Skips the rest of the token; the outer loop's own increment supplies the
                        // final step.
                        i += (j - 1);
                        break;
                    }
                }
                // The reported index counts positions in the space-stripped text.
                if (!found)
                    throw new ApplicationException("AXLibrary: Unrecognized character sequence starting at index " + i);
            }
            return tokens;
        }

        /// <summary>
        /// Returns an unbound node of the matching kind, or null for an empty or unmatched token;
        /// Tokenize emits only tokens that matched a pattern.
        /// </summary>
        private static Expression CreateExpression(string token)
        {
            if (!string.IsNullOrEmpty(token))
            {
                foreach (var association in _associations)
                {
                    if (!association.Value.Key.IsMatch(token)) continue;
                    if (association.Value.Value is ExpressionType)
                        return new Expression((ExpressionType) association.Value.Value);

                    if (association.Value.Value is Expression.DMathDelegate)
                        return new Expression(association.Value.Value as Expression.DMathDelegate);

                    if (association.Value.Value is char)
                        return new Expression((char) association.Value.Value);
                }
            }
            return null;
        }

        /// <summary>
        /// Checks the first and last node, then every adjacent pair against _legalSequences; for
        /// example 2{x}, )( and sin) are rejected.
        /// </summary>
        private static void SequenceCheck(List<Expression> expressions)
        {
            expressions[0].BeginCheck();
            expressions[expressions.Count - 1].EndCheck();

            for (var i = 0; i < expressions.Count - 1; i++)
            {
                var index1 = expressions[i].GetTypeIndex();
                var index2 = expressions[i + 1].GetTypeIndex();

                if (_legalSequences[index1, index2] != 1)
                    throw new ApplicationException("AXLibrary: An invalid character sequence exists.");
            }
        }

        /// <summary>
        /// Tracks nesting depth: a closing parenthesis that drops the depth below zero fails at
        /// once, and a non-zero depth at the end means an opening one was never closed.
        /// </summary>
        private static void ParenthesisCheck(IEnumerable<Expression> expressions)
        {
            var pc = 0;
            foreach (var expression in expressions)
            {
                if (expression.Type == ExpressionType.LeftParenthesis)
                    ++pc;
                else if (expression.Type == ExpressionType.RightParenthesis)
                {
                    --pc;
                    if (pc < 0)
                        throw new ApplicationException(
                            "AXLibrary: A closing parenthesis does not match an opening parenthesis.");
                }
            }
            if (pc != 0)
                throw new ApplicationException("AXLibrary: A closing parenthesis is missing.");
        }
        #endregion
    }
}
