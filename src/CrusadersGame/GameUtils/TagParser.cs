/*
 * Evaluates and describes tag expressions made of tag names, the binary operators "|" and "^",
 * prefix "!" and parentheses. A hand-written recursive-descent parser walks the text token by
 * token and hands every leaf, negation, grouping and combination to a visitor, which builds a
 * result of its own type. TruthVisitor tests the tags against a set and yields a bool, while
 * DescribeVisitor joins localized tag names into readable text. Each visitor holds the unparsed
 * rest of the expression in RemainingExpr, which the parser consumes as it goes, so one visitor
 * instance serves one parse. Operators have no precedence and fold strictly left to right.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CrusadersGame.GameUtils
{
    public static class TagParser
    {
        /// <summary>
        /// Three-valued result used during parsing, so that a malformed expression can travel up
        /// through the combinators as Error and be replaced by the caller's default at the end.
        /// </summary>
        public enum TruthParseResult
        {
            True,
            False,
            Error
        }

        /// <summary>
        /// Returns whether the expression holds for the given set of true tags, or defaultVal if
        /// the expression is empty or malformed. For example, "a|!b" with trueTags {a} gives True |
        /// (not False), which is true.
        /// </summary>
        public static bool Parse(string tagExpression, HashSet<string> trueTags, bool defaultVal = false)
        {
            var visitor = new TruthVisitor(trueTags, defaultVal);
            return VisitWith(tagExpression, visitor);
        }

        /// <summary>
        /// Builds readable text for the expression, such as "x or non-y", and returns "some" when
        /// parsing or any tag lookup fails.
        /// </summary>
        public static string Describe(string tagExpression)
        {
            var visitor = new DescribeVisitor();
            return VisitWith(tagExpression, visitor);
        }

        /// <summary>
        /// Characters accepted between operands. In TruthVisitor "|" means or and "^" means and.
        /// </summary>
        private static readonly string TAG_BINARY_OP = "|^";
        /// <summary>
        /// Single-character tokens. Any of them found where an operand is expected makes the parse
        /// fail, except "(" and "!", which GetNextChunk handles first.
        /// </summary>
        private static readonly string TAG_RESERVED = "|!()^";
        /// <summary>
        /// Finds the first character that ends a tag name, which is whitespace or one of the
        /// reserved operator characters.
        /// </summary>
        private static readonly Regex breakRegEx = new Regex(@"[\s | ! \( \) \^]");

        private static TFinal VisitWith<TResult, TFinal>(string expr, TagVisitor<TResult, TFinal> visitor)
        {
            // The expression is stored on the visitor rather than passed down, because every parse
            // step reads and shortens RemainingExpr in place.
            visitor.RemainingExpr = expr;
            return visitor.GetFinalValue(VisitInternal(visitor));
        }

        /// <summary>
        /// Parses operand (op operand)* and folds the results left to right, so "a|b^c" is
        /// evaluated as (a|b)^c and not as a|(b^c).
        /// </summary>
        private static TResult VisitInternal<TResult, TFinal>(TagVisitor<TResult, TFinal> visitor)
        {
            // Any error in the first operand stops parsing at once, and the rest of the input is
            // ignored.
            var result = GetNextChunk(visitor);
            if (visitor.IsError(result))
                return result;

            // Runs until the input is used up. A leftover token that is not "|" or "^", such as a
            // second tag after a space in "a b", makes the whole parse an error.
            while (visitor.RemainingExpr.Length > 0)
            {
                var op = GetNextToken(visitor);
                if (op == null || TAG_BINARY_OP.IndexOf(op) == -1)
                    return visitor.Error();

                var right = GetNextChunk(visitor);
                if (visitor.IsError(right))
                    return visitor.Error();

                if (op == "|" || op == "^")
                    result = visitor.Combine(op, result, right);
                else
                    return visitor.Error();
            }
            return result;
        }

        /// <summary>
        /// Parses one operand: a parenthesised group, a "!" followed by an operand, or a bare tag
        /// name. A missing operand, as at the end of "a|", gives Error.
        /// </summary>
        private static TResult GetNextChunk<TResult, TFinal>(TagVisitor<TResult, TFinal> visitor)
        {
            var token = GetNextToken(visitor);
            if (token == null)
                return visitor.Error();

            if (token == "(")
            {
                // The opening "(" has already been consumed, so scanning starts with one open
                // group and looks for the ")" that balances it. For example, "(a|b)^c" leaves
                // "a|b)^c" here, the first ")" is at 3, searchStart ends at 4, the inner text is
                // "a|b" and "^c" stays for the outer loop.
                var rest = visitor.RemainingExpr;
                var numOpen = 1;
                var searchStart = 0;
                while (numOpen > 0)
                {
                    var open = rest.IndexOf("(", searchStart);
                    var close = rest.IndexOf(")", searchStart);
                    if (close == -1)
                        return visitor.Error();

                    // A "(" found before the next ")" opens a nested group, so one more ")" is
                    // needed before this group closes.
                    if (open != -1 && open < close)
                    {
                        ++numOpen;
                        searchStart = open + 1;
                    }
                    else
                    {
                        --numOpen;
                        searchStart = close + 1;
                    }
                }

                // searchStart - 1 is the index of the matching ")", so the substring holds only
                // the group's contents. These are parsed by a fresh visitor with its own
                // RemainingExpr.
                var subVisitor = visitor.GetSubExprVisitor(rest.Substring(0, searchStart - 1));
                // The outer visitor skips past the group before the inner parse runs. Both
                // expressions are set up before VisitInternal recurses.
                visitor.RemainingExpr = visitor.RemainingExpr.Substring(searchStart).Trim();
                return visitor.SubExpression(VisitInternal(subVisitor));
            }
            // "!" binds only to the next operand, so "!a|b" is (!a)|b. It may repeat, as in "!!a",
            // through the recursion.
            if (token == "!")
            {
                var arg = GetNextChunk(visitor);
                return visitor.Negate(arg);
            }
            // Catches ")", "|" or "^" where a tag name should be, for example in "a||b" or "()".
            if (TAG_RESERVED.IndexOf(token) != -1)
                return visitor.Error(); // An operator is in the position of an argument...which no can do!

            return visitor.Evaluate(token);
        }

        /// <summary>
        /// Removes the next token from RemainingExpr and returns it, or returns null when nothing
        /// is left. Each path trims the leftover text so the next call starts at a non-space
        /// character.
        /// </summary>
        private static string GetNextToken<TResult, TFinal>(TagVisitor<TResult, TFinal> visitor)
        {
            var expr = visitor.RemainingExpr;
            if (expr.Length == 0)
                return null; // We're out of tokens to take.

            var currChar = expr[0];
            if (TAG_RESERVED.IndexOf(currChar) != -1)
            {
                // Reserved characters are always one-character tokens, even when they are not
                // separated by spaces, as in "a|b".
                visitor.RemainingExpr = expr.Substring(1).Trim();
                return currChar.ToString();
            }

            var breakLoc = -1;
            // The tag name runs up to the first break character. With no break character at all,
            // the whole remainder is the last tag.
            var match = breakRegEx.Match(visitor.RemainingExpr);
            string tokenMatch = null;
            if (match.Success)
            {
                // Match returns the earliest hit, so the first occurrence of that same character
                // in expr is the same position.
                breakLoc = expr.IndexOf(match.Value);
                tokenMatch = breakLoc == -1 ? expr : expr.Substring(0, breakLoc);
                visitor.RemainingExpr = breakLoc == -1 ? "" : expr.Substring(breakLoc).Trim();
            }
            else
            {
                tokenMatch = expr;
                visitor.RemainingExpr = string.Empty;
            }
            return tokenMatch;
        }

        /// <summary>
        /// Base for the result builders. It holds the parse cursor and guarantees that Combine and
        /// Negate pass an error operand straight through, so subclasses only implement the
        /// error-free cases.
        /// </summary>
        private abstract class TagVisitor<TResult, TFinal>
        {
            /// <summary>
            /// The not-yet-parsed part of the expression. The parser reads and replaces it on every
            /// token.
            /// </summary>
            public string RemainingExpr { get; set; }
            public abstract TResult Evaluate(string token);
            public abstract TResult Error();
            public abstract bool IsError(TResult input);

            /// <summary>
            /// The left operand's error is returned first. Either error makes the combination an
            /// error without calling CombineInternal.
            /// </summary>
            public TResult Combine(string op, TResult a, TResult b)
            {
                if (IsError(a))
                    return a;

                if (IsError(b))
                    return b;

                return CombineInternal(op, a, b);
            }

            public TResult Negate(TResult input)
            {
                if (IsError(input))
                    return input;

                return NegateInternal(input);
            }

            /// <summary>
            /// Builds a visitor of the same kind for a parenthesised group, so that the group's
            /// parse does not disturb this visitor's cursor.
            /// </summary>
            public TagVisitor<TResult, TFinal> GetSubExprVisitor(string remainingExpr)
            {
                var subVisitor = GetSubExprVisitorInternal();
                subVisitor.RemainingExpr = remainingExpr;
                return subVisitor;
            }

            protected abstract TResult CombineInternal(string op, TResult a, TResult b);
            protected abstract TResult NegateInternal(TResult input);
            public abstract TFinal GetFinalValue(TResult result);
            protected abstract TagVisitor<TResult, TFinal> GetSubExprVisitorInternal();
            /// <summary>
            /// Hook for wrapping the value of a parenthesised group. By default the group's value
            /// is passed on unchanged.
            /// </summary>
            public virtual TResult SubExpression(TResult valueOfExpression)
            {
                return valueOfExpression;
            }
        }

        /// <summary>
        /// Tests tags by membership in trueTags, with a tag's name matching as HashSet's comparer
        /// decides. Any parse error becomes defaultValue only at the very end, in GetFinalValue.
        /// </summary>
        private class TruthVisitor : TagVisitor<TruthParseResult, bool>
        {
            private HashSet<string> trueTags;
            private bool defaultValue;
            public TruthVisitor(HashSet<string> trueTags, bool defaultValue)
            {
                this.trueTags = trueTags;
                this.defaultValue = defaultValue;
            }

            public override TruthParseResult Error()
            {
                return TruthParseResult.Error;
            }

            public override TruthParseResult Evaluate(string token)
            {
                return trueTags.Contains(token) ? TruthParseResult.True : TruthParseResult.False;
            }

            public override bool GetFinalValue(TruthParseResult result)
            {
                if (result == TruthParseResult.Error)
                    return defaultValue;

                return result == TruthParseResult.True;
            }

            public override bool IsError(TruthParseResult input)
            {
                return input == TruthParseResult.Error;
            }

            /// <summary>
            /// Error operands never get here, because Combine screens them out.
            /// </summary>
            protected override TruthParseResult CombineInternal(string op, TruthParseResult a, TruthParseResult b)
            {
                if (op == "|")
                {
                    var isTrue = a == TruthParseResult.True || b == TruthParseResult.True;
                    return isTrue ? TruthParseResult.True : TruthParseResult.False;
                }
                else if (op == "^")
                {
                    // Because errors are screened out, not False here means True, so "^" is true
                    // only when both sides are True.
                    var isTrue = a != TruthParseResult.False && b != TruthParseResult.False;
                    return isTrue ? TruthParseResult.True : TruthParseResult.False;
                }
                else
                    return TruthParseResult.Error;
            }

            protected override TagVisitor<TruthParseResult, bool> GetSubExprVisitorInternal()
            {
                return new TruthVisitor(trueTags, defaultValue);
            }

            /// <summary>
            /// Error is screened out by Negate, so only True and False arrive, and they swap.
            /// </summary>
            protected override TruthParseResult NegateInternal(TruthParseResult input)
            {
                var isTrue = input == TruthParseResult.False;
                return isTrue ? TruthParseResult.True : TruthParseResult.False;
            }
        }

        /// <summary>
        /// Produces text by looking up each tag's display text under the key "tag_" + token. A null
        /// string marks an error throughout.
        /// </summary>
        private class DescribeVisitor : TagVisitor<string, string>
        {
            public override string Error()
            {
                return null;
            }

            public override string Evaluate(string token)
            {
                // A null lookup result counts as an error, so one unknown tag turns the whole
                // description into "some".
                return CrusadersGame.Defs.CrusadersGameDataSet.Instance.GetTextDefineByKey("tag_" + token);
            }

            public override string GetFinalValue(string result)
            {
                return result == null ? "some" : result;
            }

            public override bool IsError(string input)
            {
                return input == null;
            }

            protected override string CombineInternal(string op, string a, string b)
            {
                if (op == "|")
                    return a + " or " + b;
                if (op == "^")
                    return a + " and " + b;
                return null;
            }

            protected override TagVisitor<string, string> GetSubExprVisitorInternal()
            {
                return new DescribeVisitor();
            }

            protected override string NegateInternal(string input)
            {
                return "non-" + input;
            }

            /// <summary>
            /// Puts brackets back around a group's text so the grouping still shows, as in "non-(x
            /// or y)". An error is passed on without brackets.
            /// </summary>
            public override string SubExpression(string valueOfExpression)
            {
                if (IsError(valueOfExpression))
                    return valueOfExpression;

                return "(" + valueOfExpression + ")";
            }
        }
    }
}
