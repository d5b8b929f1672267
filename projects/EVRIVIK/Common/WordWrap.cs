/*
 * Splits a line of text into words and then into sublines that keep to a size limit. Split either
 * copies word positions supplied in the Request or tokenizes the input at regex word boundaries,
 * keeping apostrophes, hyphens, quotes and brackets attached to their words. It then measures the
 * words by characters, word count or custom units and starts a new subline whenever GetWordMetrics
 * reports the Limit passed. All positions are inclusive character indexes into the original line,
 * and Word and Subline objects read their text through the Result that owns it. Tokenize is Split
 * with subline breaking turned off.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using static EVRIVIK.Reflection.EnumElement;

namespace EVRIVIK.Common
{
    public class WordWrap
    {
        /// <summary>
        /// Called once per tokenized word with its zero-based index; the returned value becomes
        /// that word's CustomUnits for Unit.Custom limits.
        /// </summary>
        public delegate double CustomWordMetricHandler(int wordIndex, Result.Word wordInfo);

        public enum Mode
        {
            /// <summary>
            /// NotToExceed counts the candidate word before deciding, so a subline closes before it
            /// would pass Limit. AsSoonAsHit measures only what is already collected, so the word
            /// that crosses Limit stays on the current subline.
            /// </summary>
            NotToExceed,
            AsSoonAsHit,
        }

        public enum Unit
        {
            Character,
            Word,
            Custom,
            /// <summary>
            /// Line treats Limit as a line count, which Split converts into a character limit per
            /// line.
            /// </summary>
            Line,
        }

        public class Options
        {
            public Mode Mode { get; set; }
            public Unit Unit { get; set; }
            public double Limit { get; set; }
            public bool TokenizeOnly { get; set; }
            public CustomWordMetricHandler CustomWordMetricProvider { get; set; }
        }


        public class Request
        {
            public class Word
            {
                internal Request Parent { get; set; }
                public string Text { get { return Parent?.InputText.Mid(StartPos, EndPos).Trim(); } }
                public int StartPos { get; set; }
                public int EndPos { get; set; }
                /// <summary>
                /// StartPos and EndPos are both inclusive, so a word at 4..7 has Length 4.
                /// </summary>
                public int Length { get { return (EndPos - StartPos) + 1; } }
                public double CustomUnits { get; set; }
            }

            public List<Word> Words { get; private set; } = new List<Word>();
            public Word CreateWord()
            {
                Word word = new Word() { Parent = this };
                Words.Add(word);
                return word;
            }

            public string InputText { get; set; }
            public Options Options { get; set; }
            public int Length { get { return (!InputText.IsNotEmpty()) ? 0 : InputText.Length; } }
            public double CustomUnits
            {
                get
                {
                    double units = 0;
                    foreach (Word word in Words)
                        units += word.CustomUnits;
                    return units;
                }
            }
        }


        public class Result
        {
            public List<Subline> Sublines { get; private set; } = new List<Subline>();
            public Options Options { get; set; }
            public string OriginalLine { get; set; }
            public List<Word> Words { get; private set; } = new List<Word>();
            public double CustomUnits
            {
                get
                {
                    double units = 0;
                    foreach (Word word in Words)
                        units += word.CustomUnits;
                    return units;
                }
            }

            /// <summary>
            /// Copies the positions and units supplied by the caller. The subline-relative
            /// positions start equal to the original ones and are rebased only if the word is later
            /// placed in a subline.
            /// </summary>
            internal Word FromRequest(WordWrap.Request.Word word)
            {
                Word subword = new Word()
                {
                    Parent = this,
                    StartPosInOriginal = word.StartPos,
                    EndPosInOriginal = word.EndPos,
                    CustomUnits = word.CustomUnits
                };
                subword.StartPosInSubline = subword.StartPosInOriginal;
                subword.EndPosInSubline = subword.EndPosInOriginal;
                return subword;
            }

            public class Subline
            {
                internal Result Parent { get; set; }
                public string Fragment { get { return Parent.OriginalLine.Mid(StartPos, EndPos).Trim(); } }
                public int StartPos { get; set; }
                public int EndPos { get; set; }
                public bool IsEmpty { get { return Fragment.IsNullOrEmpty(); } }
                /// <summary>
                /// Counts both ends and is 0 when the trimmed fragment is empty.
                /// </summary>
                public int Length { get { return IsEmpty ? 0 : (EndPos - StartPos) + 1; } }
                public List<Word> Words { get; set; } = new List<Word>();
            }

            public class Word
            {
                internal Result Parent { get; set; }
                public string Text { get { return Parent?.OriginalLine.Mid(StartPosInOriginal, EndPosInOriginal).Trim(); } }
                public int StartPosInOriginal { get; set; }
                public int EndPosInOriginal { get; set; }
                public int Length { get { return (EndPosInOriginal - StartPosInOriginal) + 1; } }
                public int StartPosInSubline { get; set; }
                public int EndPosInSubline { get; set; }
                public double CustomUnits { get; set; }
            }

            public List<string> GetSublines()
            {
                List<string> l = new List<string>();
                foreach (Subline subline in Sublines)
                    l.Add(subline.Fragment);
                return l;
            }
        }

        public WordWrap()
        {

        }

        /// <summary>
        /// Word-boundary matcher, created by the first call that tokenizes and reused by every
        /// later call.
        /// </summary>
        private static RegexAssistant s_rgaWordWrap = null;

        /// <summary>
        /// Options must be set whenever the input is non-empty. Null or empty input returns a
        /// Result with no words and no sublines.
        /// </summary>
        public static Result Split(Request request)
        {
            SplitContext context;
            // Carries the request into GetWordMetrics, which reads Unit and Mode from it.
            context.request = request;

            Result result = new Result();
            result.OriginalLine = request.InputText;
            result.Options = request.Options;
            string input = request.InputText;

            if (input.IsNullOrEmpty())
                return result;

            // Words supplied by the caller skip tokenizing and the custom metric callback, and
            // their CustomUnits are used as given.
            if (request.Words.IsNotEmpty())
            {
                foreach (Request.Word word in request.Words)
                {
                    result.Words.Add(result.FromRequest(word));
                }
            }
            else
            {
                if (s_rgaWordWrap == null)
                    s_rgaWordWrap = new RegexAssistant(@"\b");

                // \b matches are zero-width positions; a match sitting on a letter or digit opens
                // a word, and any other match closes the word that is open.
                MatchCollection Matches = s_rgaWordWrap.Matches(input);

                Result.Word newWord = null;

                int singleQuotePos = -1;
                int dashPos = -1;
                bool doublequote = false;

                for (int i = 0; i < Matches.Count; i++)
                {
                    Match match = Matches[i];
                    int CaretPos = match.Index;

                    // A word that ends the input has its closing boundary at input.Length; the
                    // fix-up after the loop closes that word.
                    if (CaretPos >= input.Length)
                    {
                        break;
                    }

                    char c = input[CaretPos];
                    if (char.IsLetterOrDigit(c))
                    {
                        if (CaretPos > 0)
                        {
                            char previous = input[CaretPos - 1];
                            // An apostrophe or backtick recorded right after the previous word
                            // joins the two: in "don't" the word "don" closes with the quote at 3
                            // included, and the boundary at 4 reopens it, giving one word 0..4.
                            if (previous == '`' || (previous == '\'' && singleQuotePos == CaretPos - 1))
                            {
                                newWord = (result.Words.Count > 0) ? result.Words[result.Words.Count - 1] : null;
                            }
                            else if (previous == '"' || previous == '\'')
                            {
                                // An opening quote or bracket is pulled into the word by starting
                                // one character earlier. An opening quote also sets doublequote,
                                // so that the closing quote is included instead of being read as
                                // an apostrophe.
                                CaretPos--;
                                doublequote = true;
                            }
                            else if (previous == '[' || previous == '{' || previous == '(')
                            {
                                CaretPos--;
                            }
                            else if (previous == '-' && dashPos == CaretPos - 1)
                            {
                                // Hyphenated words join: in "well-known" the dash at 4 is
                                // remembered when "well" closes, so "known" at 5 reopens that word
                                // and it spans 0..9.
                                newWord = result.Words[result.Words.Count - 1];
                            }

                            // The quote and dash markers apply only to the very next word start.
                            singleQuotePos = -1;
                            dashPos = -1;
                        }

                        if (newWord == null)
                        {
                            newWord = new Result.Word();
                            newWord.Parent = result;
                            newWord.StartPosInOriginal = CaretPos;
                            result.Words.Add(newWord);
                        }
                    }
                    else
                    {
                        if (newWord == null)
                            continue;
                        // Steps back so the end lands on the word's last character. Quotes and
                        // closing brackets step forward again to include themselves, while a dash
                        // stays outside and is only remembered.
                        CaretPos--;
                        if (c == '`' || (c == '\'' && !doublequote))
                        {
                            CaretPos++;
                            singleQuotePos = CaretPos;
                        }
                        else if (c == '"' || c == '\'')
                        {
                            CaretPos++;
                            doublequote = false;
                        }
                        else if (c == ']' || c == '}' || c == ')')
                        {
                            CaretPos++;
                        }
                        else if (c == '-')
                        {
                            dashPos = CaretPos + 1;
                        }

                        newWord.EndPosInOriginal = CaretPos;
                        newWord = null;
                    }
                }

                // The last word always ends at input.Length - 1, so trailing spaces and
                // punctuation fall inside its range.
                if (result.Words.Count > 0)
                {
                    newWord = result.Words[result.Words.Count - 1];
                    newWord.EndPosInOriginal = input.Length - 1;
                }

                foreach (Result.Word word in result.Words)
                {
                    word.StartPosInSubline = word.StartPosInOriginal;
                    word.EndPosInSubline = word.EndPosInOriginal;
                }

                // The metric callback runs only after all positions are final.
                if (request.Options.CustomWordMetricProvider != null)
                {   
                    for (int i=0; i < result.Words.Count; i++ )
                    {
                        Result.Word word = result.Words[i];
                        word.CustomUnits = request.Options.CustomWordMetricProvider(i, word);
                    }
                }
            }

            bool needsSubline = !request.Options.TokenizeOnly; 
            if (needsSubline)
            {
                // Rewrites the caller's Options object, which result.Options also references,
                // turning Limit into characters per line: 100 characters with Limit 4 give 25, and
                // with Limit 3 give about 33.3, since Limit is a double.
                if (request.Options.Unit == Unit.Line)
                {
                    request.Options.Unit = Unit.Character;
                    request.Options.Mode = Mode.AsSoonAsHit;
                    request.Options.Limit = input.Length / request.Options.Limit;
                }

                // If the whole input already fits, breaking is skipped and one subline spanning
                // the input holds every word.
                switch (request.Options.Unit)
                {
                    case Unit.Character: needsSubline = (request.Length > request.Options.Limit); break;
                    case Unit.Word: needsSubline = (result.Words.Count > request.Options.Limit); break;
                    case Unit.Custom: needsSubline = (result.CustomUnits > request.Options.Limit); break;
                }
            }

            if (!needsSubline)
            {
                result.Sublines.Add(new Result.Subline()
                {
                    Parent = result,
                    StartPos = 0,
                    EndPos = input.Length - 1,
                    Words = result.Words,
                });
            }
            else
            {
                Result.Subline newSubline = null;
                // Each word either extends the current subline or, when GetWordMetrics exceeds
                // Limit, starts a new one at its own start. The first word always opens a subline,
                // so a word larger than Limit still gets a subline of its own.
                foreach (Result.Word nextWord in result.Words)
                {
                    bool createSubline = (newSubline == null);
                    if (!createSubline)
                    {
                        double pos_now = GetWordMetrics(newSubline.Length, newSubline.Words, nextWord, ref context);
                        if (pos_now > request.Options.Limit)
                            createSubline = true;
                    }

                    if (createSubline)
                    {
                        newSubline = new Result.Subline();
                        newSubline.Parent = result;
                        result.Sublines.Add(newSubline);
                        newSubline.StartPos = nextWord.StartPosInOriginal;
                    }
                    newSubline.EndPos = nextWord.EndPosInOriginal;
                    // Rebases on the subline start: a word at 12..15 in a subline starting at 10
                    // gets 2..5.
                    nextWord.StartPosInSubline = nextWord.StartPosInOriginal - newSubline.StartPos;
                    nextWord.EndPosInSubline = nextWord.EndPosInOriginal - newSubline.StartPos;
                    newSubline.Words.Add(nextWord);
                }

                // Extend each subline's end to just before the start of the next subline
                for (int i=0; i < result.Sublines.Count - 1; i++)
                {
                    // The last subline keeps the end of its last word.
                    result.Sublines[i].EndPos = result.Sublines[i + 1].StartPos - 1;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the words plus one subline covering the whole input; Unit and Limit keep their
        /// defaults and are never consulted.
        /// </summary>
        public static Result Tokenize(string input)
        {
            Request request = new Request() 
            { 
                InputText = input,
                Options = new Options() { TokenizeOnly = true }
            };
            return Split(request);
        }

        #region Word metrics

        // Returns a number related to the size of the current subline,
        // including the next word when the limit must not be exceeded
        private static double GetWordMetrics(int textLength, List<Result.Word> wordsCollected, Result.Word nextWord, ref SplitContext context)
        {
            // With Character, Limit 10 and words at 0..4, 6..9 and 11..15, NotToExceed gives 5 +
            // (9 - 4) = 10 for the second word, which fits, and then 10 + (15 - 9) = 16, which
            // opens a new subline. AsSoonAsHit sees 5 and then 10, neither above 10, so all three
            // words share one subline.
            double res = 0;

            switch (context.request.Options.Unit)
            {
                case Unit.Word: res = wordsCollected.Count; break;
                case Unit.Character: res = textLength; break;
                case Unit.Custom:
                    foreach (var w in wordsCollected)
                        res += w.CustomUnits;
                    break;
            }

            if (context.request.Options.Mode == Mode.NotToExceed && nextWord != null)
            {
                switch (context.request.Options.Unit)
                {
                    case Unit.Word: res++; break;
                    // The cost of the next word runs from the end of the last collected word to
                    // the end of the next one, so the gap between them is counted too.
                    case Unit.Character: res += (wordsCollected.Count > 0) ? nextWord.EndPosInOriginal - wordsCollected[wordsCollected.Count - 1].EndPosInOriginal : nextWord.Length; break;
                    case Unit.Custom: res += nextWord.CustomUnits; break;
                }
            }
            return res;
        }

        private struct SplitContext { public WordWrap.Request request; }

        #endregion
    }
}
