/*
 * Turns expression text into a tree of nodes and evaluates that tree against a VariableEngine.
 * Lexer.Tokenize produces a flat token list that always ends with an End token. Parser walks the
 * list with one cursor and has one method per precedence level, each delegating to the next
 * tighter level, to build Literal, Unary, Binary and Reference nodes. Evaluating the root calls
 * Eval recursively, handing operators to engine.Apply and names to engine.Read, so the tree holds
 * no values beyond literals. Every lex or parse failure is a VariableEngineGeneralException built
 * by Lexer.Error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AutoMate.VariableEngine
{
    /// <summary>
    /// A Name token may carry a whole dotted path, while Member marks a ".name" that follows
    /// something other than a name, such as a closing parenthesis.
    /// </summary>
    internal enum TokenKind { Number, String, Name, Member, Operator, Open, Close, Comma, End }

    internal class Token
    {
        /// <summary>
        /// Text is null for String tokens, and Value is set only for Number (a double) and String
        /// tokens, so error messages fall back from Text to Value.
        /// </summary>
        public TokenKind Kind;
        public string Text;
        public object Value;
    }

    /// <summary>Splits an expression into tokens; a dotted name (AMTrigger.Name.Text) is one token.</summary>
    internal static class Lexer
    {
        /// <summary>
        /// Array.Find returns the first match, so the two-character operators must stay ahead of
        /// their one-character prefixes; otherwise "&lt;=" would lex as "&lt;" followed by "=".
        /// </summary>
        private static readonly string[] Operators = { "<=", ">=", "<>", "=", "<", ">", "+", "-", "*", "/", "\\", "^", "&" };

        public static List<Token> Tokenize(string text, bool singleQuotes)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                int start = i;
                // A number may start with a dot when a digit follows, as in ".5".
                if (char.IsDigit(c) || (c == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
                {
                    // Digits and dots are taken greedily, so "1.2.3" becomes one token and then
                    // fails to parse below rather than splitting into two numbers.
                    while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.'))
                        i++;
                    // The exponent may be consumed without any digits; "1e" is then rejected by
                    // TryParse, while "1e-3" parses to 0.001.
                    if (i < text.Length && (text[i] == 'e' || text[i] == 'E'))
                    {
                        i++;
                        if (i < text.Length && (text[i] == '+' || text[i] == '-'))
                            i++;
                        while (i < text.Length && char.IsDigit(text[i]))
                            i++;
                    }
                    double number;
                    // Invariant culture keeps "." as the decimal separator whatever the machine's
                    // locale.
                    if (!double.TryParse(text.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                        throw Error("Invalid number '" + text.Substring(start, i - start) + "'");
                    tokens.Add(new Token { Kind = TokenKind.Number, Text = text.Substring(start, i - start), Value = number });
                }
                else if (c == '"' || (c == '\'' && singleQuotes))
                {
                    var value = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= text.Length)
                            throw Error("Unterminated string");
                        // A doubled quote inside the string stands for one quote character, so
                        // "a""b" yields a"b. Single quotes open a string only when singleQuotes is
                        // set; otherwise "'" reaches the operator search and is rejected.
                        if (text[i] == c)
                        {
                            if (i + 1 < text.Length && text[i + 1] == c)
                            {
                                value.Append(c);
                                i += 2;
                                continue;
                            }
                            i++;
                            break;
                        }
                        value.Append(text[i++]);
                    }
                    tokens.Add(new Token { Kind = TokenKind.String, Value = value.ToString() });
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    i = ReadName(text, i);
                    // A dot followed by a letter or underscore continues the name, so
                    // AMTrigger.Name.Text stays one Name token, while a dot before a digit ends
                    // it.
                    while (i + 1 < text.Length && text[i] == '.' && (char.IsLetter(text[i + 1]) || text[i + 1] == '_'))
                        i = ReadName(text, i + 1);
                    tokens.Add(new Token { Kind = TokenKind.Name, Text = text.Substring(start, i - start) });
                }
                else if (c == '.' && i + 1 < text.Length && (char.IsLetter(text[i + 1]) || text[i + 1] == '_'))
                {
                    // Reached only when the dot does not directly follow a name, as in the ".Text"
                    // of f(1).Text; the token text leaves out the leading dot.
                    i = ReadName(text, i + 1);
                    tokens.Add(new Token { Kind = TokenKind.Member, Text = text.Substring(start + 1, i - start - 1) });
                }
                else if (c == '(' || c == ')' || c == ',')
                {
                    tokens.Add(new Token { Kind = c == '(' ? TokenKind.Open : c == ')' ? TokenKind.Close : TokenKind.Comma, Text = c.ToString() });
                    i++;
                }
                else
                {
                    string op = Array.Find(Operators, o => string.CompareOrdinal(text, i, o, 0, o.Length) == 0);
                    if (op == null)
                        throw Error("Unexpected character '" + c + "'");
                    tokens.Add(new Token { Kind = TokenKind.Operator, Text = op });
                    i += op.Length;
                }
            }
            // The End sentinel lets the parser read Current without bounds checks, and its text is
            // what "Unexpected" errors show when input runs out.
            tokens.Add(new Token { Kind = TokenKind.End, Text = "end of expression" });
            return tokens;
        }

        private static int ReadName(string text, int i)
        {
            // Returns the index just past the run of letters, digits and underscores that starts
            // at i.
            while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_'))
                i++;
            return i;
        }

        internal static VariableEngineGeneralException Error(string message)
        {
            // Every message becomes "Syntax error: <message>." with the SyntaxError code.
            return new VariableEngineGeneralException("Syntax error: " + message + ".", VariableEngineGeneralException.SyntaxError);
        }
    }

    internal abstract class Node
    {
        public abstract object Eval(VariableEngine engine);
    }

    internal class Literal : Node
    {
        public object Value;
        public override object Eval(VariableEngine engine) => Value;
    }

    internal class Unary : Node
    {
        public string Op;
        public Node Operand;
        public override object Eval(VariableEngine engine) => engine.Apply(Op, Operand.Eval(engine));
    }

    internal class Binary : Node
    {
        public string Op;
        public Node Left, Right;
        /// <summary>
        /// Both operands are always evaluated, left before right, so And and Or do not
        /// short-circuit, and a failing right side still throws even when the left side already
        /// settles the result.
        /// </summary>
        public override object Eval(VariableEngine engine) => engine.Apply(Op, Left.Eval(engine), Right.Eval(engine));
    }

    /// <summary>A name, with call or index arguments (null: none; a null item: an empty argument) and members.</summary>
    internal class Reference : Node
    {
        public string Name;
        /// <summary>
        /// Args stays null for a bare name and becomes an empty list for "f()", so the two cases
        /// can be told apart.
        /// </summary>
        public List<Node> Args;
        public List<string> Members = new List<string>();
        public override object Eval(VariableEngine engine) => engine.Read(this);
    }

    /// <summary>Parses with VB precedence: ^, unary -, * /, \, Mod, + -, &amp;, comparisons, Not, And, Or, Xor.</summary>
    internal class Parser
    {
        private readonly List<Token> _Tokens;
        private int _Pos;

        private Parser(string text, bool singleQuotes)
        {
            // Null text is lexed as empty, which Primary then rejects with "Unexpected 'end of
            // expression'".
            _Tokens = Lexer.Tokenize(text ?? string.Empty, singleQuotes);
        }

        public static Node ParseExpression(string text, bool singleQuotes)
        {
            var p = new Parser(text, singleQuotes);
            // Xor is the loosest level, so starting here parses the whole expression.
            Node node = p.Xor();
            p.ExpectEnd();
            return node;
        }

        /// <summary>Parses "target = expression".</summary>
        public static Tuple<Reference, Node> ParseAssignment(string text, bool singleQuotes)
        {
            var p = new Parser(text, singleQuotes);
            // The target is read with Primary, so it can be a name with arguments and members but
            // not an operator expression; "1 = 2", or "f(1)" with no "=", raises "Assignment
            // expected".
            var target = p.Primary() as Reference;
            if (target == null || !p.IsOperator("="))
                throw Lexer.Error("Assignment expected");
            // Skips the "=" so the rest parses as the value; any later "=" is a comparison, so "x
            // = a = b" assigns the result of a = b.
            p._Pos++;
            Node value = p.Xor();
            p.ExpectEnd();
            return Tuple.Create(target, value);
        }

        private Token Current => _Tokens[_Pos];

        private void ExpectEnd()
        {
            if (Current.Kind != TokenKind.End)
                throw Lexer.Error("Unexpected '" + (Current.Text ?? Convert.ToString(Current.Value)) + "'");
        }

        private bool IsOperator(string op) => Current.Kind == TokenKind.Operator && Current.Text == op;

        private bool IsKeyword(string word) => Current.Kind == TokenKind.Name && string.Equals(Current.Text, word, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Builds left-associative chains: "1 - 2 - 3" becomes Binary(Binary(1 - 2) - 3), which
        /// gives -4. next parses each operand at the tighter level, and op returns the operator at
        /// the cursor, or null to stop.
        /// </summary>
        private Node Left(Func<Node> next, Func<string> op)
        {
            Node left = next();
            string o;
            while ((o = op()) != null)
            {
                _Pos++;
                left = new Binary { Op = o, Left = left, Right = next() };
            }
            return left;
        }

        /// <summary>
        /// Matching ignores case, but the node stores the canonical spelling, so "mod" becomes Op
        /// "Mod".
        /// </summary>
        private Func<string> Keyword(string word) => () => IsKeyword(word) ? word : null;

        private Func<string> Ops(params string[] ops) => () => Current.Kind == TokenKind.Operator && Array.IndexOf(ops, Current.Text) >= 0 ? Current.Text : null;

        private Node Xor() => Left(Or, Keyword("Xor"));
        private Node Or() => Left(And, Keyword("Or"));
        private Node And() => Left(Not, Keyword("And"));

        /// <summary>
        /// Recurses into itself so that "Not Not x" works, and its operand is a whole comparison,
        /// so "Not a = b" means Not (a = b).
        /// </summary>
        private Node Not()
        {
            if (!IsKeyword("Not"))
                return Compare();
            _Pos++;
            return new Unary { Op = "Not", Operand = Not() };
        }

        private Node Compare() => Left(Concat, Ops("=", "<>", "<", ">", "<=", ">="));
        private Node Concat() => Left(Add, Ops("&"));
        private Node Add() => Left(Mod, Ops("+", "-"));
        private Node Mod() => Left(IntDiv, Keyword("Mod"));
        private Node IntDiv() => Left(Mul, Ops("\\"));
        private Node Mul() => Left(Negate, Ops("*", "/"));

        /// <summary>
        /// Unary minus binds looser than ^, so "-2 ^ 2" is -(2 ^ 2), which is -4; sitting below Mul
        /// lets "a * -b" parse.
        /// </summary>
        private Node Negate()
        {
            if (!IsOperator("-"))
                return Power();
            _Pos++;
            return new Unary { Op = "-", Operand = Negate() };
        }

        private Node Power()
        {
            Node left = Primary();
            // ^ chains to the left, so 2 ^ 3 ^ 2 is (2 ^ 3) ^ 2 = 64. The exponent is a Primary
            // with at most one leading minus, so "2 ^ -1" parses but "2 ^ --1" fails.
            while (IsOperator("^"))
            {
                _Pos++;
                Node right;
                if (IsOperator("-"))
                {
                    _Pos++;
                    right = new Unary { Op = "-", Operand = Primary() };
                }
                else
                    right = Primary();
                left = new Binary { Op = "^", Left = left, Right = right };
            }
            return left;
        }

        private Node Primary()
        {
            Token t = Current;
            switch (t.Kind)
            {
                case TokenKind.Number:
                case TokenKind.String:
                    _Pos++;
                    return new Literal { Value = t.Value };
                case TokenKind.Open:
                    _Pos++;
                    Node inner = Xor();
                    if (Current.Kind != TokenKind.Close)
                        throw Lexer.Error("')' expected");
                    _Pos++;
                    return inner;
                case TokenKind.Name:
                    // True and False become boolean literals in any letter case.
                    if (IsKeyword("True") || IsKeyword("False"))
                    {
                        _Pos++;
                        return new Literal { Value = t.Text.Equals("True", StringComparison.OrdinalIgnoreCase) };
                    }
                    // Operator keywords cannot be used as names; breaking out of the switch
                    // reaches the error below.
                    if (IsKeyword("Mod") || IsKeyword("Not") || IsKeyword("And") || IsKeyword("Or") || IsKeyword("Xor"))
                        break;
                    _Pos++;
                    var reference = new Reference { Name = t.Text };
                    if (Current.Kind == TokenKind.Open)
                        reference.Args = Arguments();
                    // Members are collected only after any arguments, because a dot directly after
                    // a name was already folded into the Name token.
                    while (Current.Kind == TokenKind.Member)
                        reference.Members.Add(_Tokens[_Pos++].Text);
                    return reference;
            }
            throw Lexer.Error("Unexpected '" + (t.Text ?? Convert.ToString(t.Value)) + "'");
        }

        /// <summary>
        /// Entered on the "(" token. A missing argument becomes a null entry, so "f(,2)" gives
        /// [null, 2] and "f(1,)" gives [1, null], while "f()" gives an empty list.
        /// </summary>
        private List<Node> Arguments()
        {
            _Pos++;
            var args = new List<Node>();
            if (Current.Kind == TokenKind.Close)
            {
                _Pos++;
                return args;
            }
            while (true)
            {
                args.Add(Current.Kind == TokenKind.Comma || Current.Kind == TokenKind.Close ? null : Xor());
                if (Current.Kind == TokenKind.Close)
                {
                    _Pos++;
                    return args;
                }
                if (Current.Kind != TokenKind.Comma)
                    throw Lexer.Error("',' or ')' expected");
                _Pos++;
            }
        }
    }
}
