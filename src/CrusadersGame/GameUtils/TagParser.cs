/*
 * Evaluates and describes boolean tag expressions built from bare tag words, "|" (or), "^" (and),
 * "!" (not) and parentheses. Parse and Describe each hand the expression to a visitor and run the
 * same recursive-descent scan. GetNextToken cuts the next token off the visitor's RemainingExpr,
 * GetNextChunk turns one operand (a tag, a negation or a parenthesised group) into a result, and
 * VisitInternal folds operands and binary operators together. The visitor owns the parse cursor
 * and decides what a tag, a combination, a negation and an error mean, so one parser yields either
 * a truth value or readable text. Syntax errors produce the visitor's error value, and
 * GetFinalValue maps an error that reaches the end to a fallback.
 */
namespace CrusadersGame.GameUtils
{

    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    public static class TagParser
    {
        private static readonly string TAG_BINARY_OP = "|^";
        private static readonly string TAG_RESERVED = "|!()^";
        /// <summary>
        /// Matches one break character: whitespace or any of | ! ( ) ^. A tag token ends just
        /// before the first such character.
        /// </summary>
        private static readonly Regex breakRegEx = new Regex("[\\s | ! \\( \\) \\^]");

        /// <summary>
        /// True when the expression holds for trueTags, where a tag counts as true exactly when the
        /// set contains it. A syntax error, including an empty expression, returns defaultVal.
        /// Example: with trueTags {dps}, "dps ^ tank" gives True ^ False, which is false, while
        /// "dps ^ !tank" gives True ^ !False, which is true.
        /// </summary>
        public static bool Parse(string tagExpression, HashSet<string> trueTags, bool defaultVal)
        {
            TruthVisitor visitor = new TruthVisitor(trueTags, defaultVal);
            return VisitWith(tagExpression, visitor);
        }

        /// <summary>
        /// Returns readable text for the expression. When the parse ends in the error value (null),
        /// as for an empty expression, the text is "some".
        /// </summary>
        public static string Describe(string tagExpression)
        {
            DescribeVisitor visitor = new DescribeVisitor();
            return VisitWith(tagExpression, visitor);
        }

        /// <summary>
        /// Seeds the visitor's cursor with the whole text and parses it. The visitor then maps the
        /// raw result, error included, to its final value.
        /// </summary>
        private static TFinal VisitWith<TResult, TFinal>(string expr, TagVisitor<TResult, TFinal> visitor)
        {
            visitor.RemainingExpr = expr;
            return visitor.GetFinalValue(VisitInternal<TResult, TFinal>(visitor));
        }

        /// <summary>
        /// Reads an operand, then operator-operand pairs until the cursor is empty, folding
        /// strictly left to right with no precedence, so "a | b ^ c" means "(a | b) ^ c". A token
        /// other than | or ^ between operands, or a missing operand, makes the result an error.
        /// </summary>
        private static TResult VisitInternal<TResult, TFinal>(TagVisitor<TResult, TFinal> visitor)
        {
            TResult current = GetNextChunk<TResult, TFinal>(visitor);
            if (visitor.IsError(current))
            {
                return current;
            }
            while (visitor.RemainingExpr.Length > 0)
            {
                string op = GetNextToken<TResult, TFinal>(visitor);
                if ((op == null) || (TAG_BINARY_OP.IndexOf(op) == -1))
                {
                    return visitor.Error();
                }
                TResult next = GetNextChunk<TResult, TFinal>(visitor);
                if (visitor.IsError(next))
                {
                    return visitor.Error();
                }
                if (op == "|")
                {
                    current = visitor.Combine(op, current, next);
                    continue;
                }
                if (op != "^")
                {
                    return visitor.Error();
                }
                current = visitor.Combine(op, current, next);
            }
            return current;
        }

        /// <summary>
        /// Reads one operand: a parenthesised group, a "!" with the operand after it, or a tag.
        /// Having no input left, or meeting a reserved character where an operand belongs, yields
        /// an error.
        /// </summary>
        private static TResult GetNextChunk<TResult, TFinal>(TagVisitor<TResult, TFinal> visitor)
        {
            string token = GetNextToken<TResult, TFinal>(visitor);
            if (token == null)
            {
                return visitor.Error();
            }
            if (token == "(")
            {
                // Finds the ")" that matches this "(". An earlier "(" raises the depth, otherwise
                // the next ")" lowers it, and no ")" left is an error. With cursor "b | (c)) ^ d",
                // the depth becomes 2 at index 4, 1 at index 6 and 0 at index 7, leaving
                // startIndex at 8.
                string remainingExpr = visitor.RemainingExpr;
                int depth = 1;
                int startIndex = 0;
                while (depth > 0)
                {
                    int openIndex = remainingExpr.IndexOf("(", startIndex);
                    int closeIndex = remainingExpr.IndexOf(")", startIndex);
                    if (closeIndex == -1)
                    {
                        return visitor.Error();
                    }
                    if ((openIndex != -1) && (openIndex < closeIndex))
                    {
                        depth++;
                        startIndex = openIndex + 1;
                        continue;
                    }
                    depth--;
                    startIndex = closeIndex + 1;
                }
                // The inner text "b | (c)" excludes the matching ")" and gets a fresh visitor with
                // its own cursor. The outer cursor moves past the group, here to "^ d", before the
                // inner parse runs.
                TagVisitor<TResult, TFinal> subVisitor = visitor.GetSubExprVisitor(remainingExpr.Substring(0, startIndex - 1));
                visitor.RemainingExpr = visitor.RemainingExpr.Substring(startIndex).Trim();
                TResult valueOfExpression = VisitInternal<TResult, TFinal>(subVisitor);
                return visitor.SubExpression(valueOfExpression);
            }
            // Negation binds only to the next operand, so "!a | b" means "(!a) | b".
            if (token == "!")
            {
                TResult input = GetNextChunk<TResult, TFinal>(visitor);
                return visitor.Negate(input);
            }
            if (TAG_RESERVED.IndexOf(token) != -1)
            {
                return visitor.Error();
            }
            return visitor.Evaluate(token);
        }

        /// <summary>
        /// Cuts the next token off the cursor, or returns null when the cursor is empty. A reserved
        /// character is a token by itself; otherwise the token runs to the next break character.
        /// The remainder is trimmed, which drops whitespace but keeps a reserved character, so
        /// "tank|dps" yields "tank" and leaves "|dps".
        /// </summary>
        private static string GetNextToken<TResult, TFinal>(TagVisitor<TResult, TFinal> visitor)
        {
            string remainingExpr = visitor.RemainingExpr;
            if (remainingExpr.Length == 0)
            {
                return null;
            }
            char ch = remainingExpr[0];
            if (TAG_RESERVED.IndexOf(ch) != -1)
            {
                visitor.RemainingExpr = remainingExpr.Substring(1).Trim();
                return ch.ToString();
            }
            int startIndex = -1;
            Match match = breakRegEx.Match(visitor.RemainingExpr);
            string token = null;
            if (match.Success)
            {
                startIndex = remainingExpr.IndexOf(match.Value);
                token = (startIndex != -1) ? remainingExpr.Substring(0, startIndex) : remainingExpr;
                visitor.RemainingExpr = (startIndex != -1) ? remainingExpr.Substring(startIndex).Trim() : string.Empty;
            }
            else
            {
                token = remainingExpr;
                visitor.RemainingExpr = string.Empty;
            }
            return token;
        }

        /// <summary>
        /// Turns tags into their "tag_" text define when one exists, | into " or ", ^ into " and ",
        /// ! into a "non-" prefix, and groups back into parentheses. A null value marks an error.
        /// </summary>
        private class DescribeVisitor : TagParser.TagVisitor<string, string>
        {
            protected override string CombineInternal(string op, string a, string b)
            {
                if (op == "|")
                {
                    return (a + " or " + b);
                }
                if (op == "^")
                {
                    return (a + " and " + b);
                }
                return null;
            }

            public override string Error()
            {
                return null;
            }

            public override string Evaluate(string token)
            {
                if (CrusadersGame.Defs.CrusadersGameDataSet.Instance.HasTextDefineByKey("tag_" + token))
                {
                    return CrusadersGame.Defs.CrusadersGameDataSet.Instance.GetTextDefineByKey("tag_" + token);
                }
                return Engine.Utilities.Utils.UpperCaseFirstLetters(token);
            }

            public override string GetFinalValue(string result)
            {
                if (result == null)
                {
                    return "some";
                }
                return result;
            }

            protected override TagParser.TagVisitor<string, string> GetSubExprVisitorInternal()
            {
                return new TagParser.DescribeVisitor();
            }

            public override bool IsError(string input)
            {
                return (input == null);
            }

            protected override string NegateInternal(string input)
            {
                return ("non-" + input);
            }

            public override string SubExpression(string valueOfExpression)
            {
                return ("(" + valueOfExpression + ")");
            }
        }

        /// <summary>
        /// Three values let an error pass through combinations separately from false.
        /// </summary>
        public enum TruthParseResult
        {
            True,
            False,
            Error
        }

        private class TruthVisitor : TagParser.TagVisitor<TagParser.TruthParseResult, bool>
        {
            private HashSet<string> trueTags;
            private bool defaultValue;

            public TruthVisitor(HashSet<string> trueTags, bool defaultValue)
            {
                this.trueTags = trueTags;
                this.defaultValue = defaultValue;
            }

            /// <summary>
            /// Combine has already returned any Error operand, so a and b are True or False here. A
            /// | needs one True to be true, and a ^ is false as soon as one side is False.
            /// </summary>
            protected override TagParser.TruthParseResult CombineInternal(string op, TagParser.TruthParseResult a, TagParser.TruthParseResult b)
            {
                if (op == "|")
                {
                    if ((a == TagParser.TruthParseResult.True) || (b == TagParser.TruthParseResult.True))
                    {
                        return TagParser.TruthParseResult.True;
                    }
                    return TagParser.TruthParseResult.False;
                }
                if (op == "^")
                {
                    if ((a == TagParser.TruthParseResult.False) || (b == TagParser.TruthParseResult.False))
                    {
                        return TagParser.TruthParseResult.False;
                    }
                    return TagParser.TruthParseResult.True;
                }
                return TagParser.TruthParseResult.Error;
            }

            public override TagParser.TruthParseResult Error()
            {
                return TagParser.TruthParseResult.Error;
            }

            public override TagParser.TruthParseResult Evaluate(string token)
            {
                // This is an exact set lookup, so the set's comparer decides how case is treated.
                return (this.trueTags.Contains(token) ? TagParser.TruthParseResult.True : TagParser.TruthParseResult.False);
            }

            public override bool GetFinalValue(TagParser.TruthParseResult result)
            {
                // An Error turns into the caller's default only at this point.
                if (result == TagParser.TruthParseResult.Error)
                {
                    return this.defaultValue;
                }
                if (result == TagParser.TruthParseResult.True)
                {
                    return true;
                }
                return false;
            }

            protected override TagParser.TagVisitor<TagParser.TruthParseResult, bool> GetSubExprVisitorInternal()
            {
                return new TagParser.TruthVisitor(this.trueTags, this.defaultValue);
            }

            public override bool IsError(TagParser.TruthParseResult input)
            {
                return (input == TagParser.TruthParseResult.Error);
            }

            protected override TagParser.TruthParseResult NegateInternal(TagParser.TruthParseResult input)
            {
                if (input == TagParser.TruthParseResult.False)
                {
                    return TagParser.TruthParseResult.True;
                }
                return TagParser.TruthParseResult.False;
            }
        }

        /// <summary>
        /// Base class for both visitors. RemainingExpr is the parse cursor that the static parser
        /// reads and shortens. Combine and Negate return an error operand unchanged before the
        /// derived hooks run.
        /// </summary>
        private abstract class TagVisitor<TResult, TFinal>
        {
            protected TagVisitor()
            {
            }

            /// <summary>
            /// When both operands are errors, the left one is returned.
            /// </summary>
            public TResult Combine(string op, TResult a, TResult b)
            {
                if (this.IsError(a))
                {
                    return a;
                }
                if (this.IsError(b))
                {
                    return b;
                }
                return this.CombineInternal(op, a, b);
            }

            protected abstract TResult CombineInternal(string op, TResult a, TResult b);
            public abstract TResult Error();
            public abstract TResult Evaluate(string token);
            public abstract TFinal GetFinalValue(TResult result);
            /// <summary>
            /// Creates a visitor of the same kind whose cursor holds only the group's inner text.
            /// </summary>
            public TagParser.TagVisitor<TResult, TFinal> GetSubExprVisitor(string remainingExpr)
            {
                TagParser.TagVisitor<TResult, TFinal> subExprVisitorInternal = this.GetSubExprVisitorInternal();
                subExprVisitorInternal.RemainingExpr = remainingExpr;
                return subExprVisitorInternal;
            }

            protected abstract TagParser.TagVisitor<TResult, TFinal> GetSubExprVisitorInternal();
            public abstract bool IsError(TResult input);
            public TResult Negate(TResult input)
            {
                if (this.IsError(input))
                {
                    return input;
                }
                return this.NegateInternal(input);
            }

            protected abstract TResult NegateInternal(TResult input);
            /// <summary>
            /// By default the inner value is kept as it is.
            /// </summary>
            public virtual TResult SubExpression(TResult valueOfExpression)
            {
                return valueOfExpression;
            }

            public string RemainingExpr { get; set; }
        }
    }
}
