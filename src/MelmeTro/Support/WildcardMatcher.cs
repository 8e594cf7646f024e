/*
 * Matches a whole string against a glob pattern by walking both strings in step. At each '*' it
 * recurses to try the rest of the pattern against every remaining suffix of the text. Comparison
 * is case-sensitive, so callers upper-case both sides when case should not matter.
 */
namespace MelmeTro.Support {
    /// <summary>
    /// Glob matcher: '*' matches any run, '?' matches one character, and &lt;...&gt; is a character
    /// class with ranges such as &lt;a-z&gt;.
    /// </summary>
    internal sealed class WildcardMatcher {
        /// <summary>
        /// Returns true only when the pattern uses up the whole text. For example, "a*c" matches
        /// "abc" and "ac" but not "abcd".
        /// </summary>
        internal static bool MatchesPattern(string text, string pattern) {
            int patternIndex = 0, textIndex = 0;
            while (true) {
                bool test = !(pattern.Length == patternIndex);
                if (!test) {
                    return text.Length == textIndex;
                }
                // Once the text runs out, only a '*' can still match nothing, so "ab" fails
                // against "ab?".
                test = (text.Length != textIndex || pattern[patternIndex] == '*');
                if (!test) {
                    return false;
                }

                test = !(pattern[patternIndex] == '*');
                if (!test) {
                    patternIndex++;
                    test = !(pattern.Length == patternIndex);
                    if (!test) {
                        // A trailing '*' matches any remainder, including an empty one.
                        return true;
                    }

                    while (true) {
                        // Backtracks by trying the rest of the pattern at each remaining suffix of
                        // l.
                        test = !MatchesPattern(StringUtil.Substring(text, textIndex), StringUtil.Substring(pattern, patternIndex));
                        if (!test) {
                            return true;
                        }
                        test = !(text.Length == textIndex);
                        if (!test) {
                            return false;
                        }
                        textIndex++;
                    }
                }
                else {
                    test = !(pattern[patternIndex] == '?');
                    if (!test) {
                        // '?' uses exactly one character, and the check above ensures one is left.
                        patternIndex++;
                        textIndex++;
                    }
                    else {
                        test = !(pattern[patternIndex] == ClassStartChar);
                        if (!test) {
                            // Class members are scanned until one equals the text character or a
                            // lo-hi range contains it. For example, "<a-c>" matches 'b'.
                            patternIndex++;
                            while (true) {
                                test = pattern[patternIndex] != ClassEndChar && !(pattern.Length == patternIndex);
                                if (!test) {
                                    // Reaching '>' without a match fails the whole pattern.
                                    return false;
                                }
                                test = !(pattern[patternIndex] == text[textIndex]);
                                if (!test) {
                                    break;
                                }
                                test = !(pattern[patternIndex + 1] == '-');
                                if (!test) {
                                    test = pattern.Length > patternIndex + 2;
                                    if (!test) {
                                        return false;
                                    }
                                    char rangeEnd = pattern[patternIndex + 2];
                                    test = pattern[patternIndex] > text[textIndex] || rangeEnd < text[textIndex];
                                    if (!test) {
                                        break;
                                    }
                                    // A reversed range also matches. For example, "<c-a>" accepts
                                    // 'b', since 'c' is not below it and 'a' is not above it.
                                    test = pattern[patternIndex] < text[textIndex] || rangeEnd > text[textIndex];
                                    if (!test) {
                                        break;
                                    }
                                    // Steps over the '-' and the range end so the scan goes on at
                                    // the next member.
                                    patternIndex += 2;
                                }
                                patternIndex++;
                            }

                            // Skips to the closing '>', so matching continues after the class.
                            while (true) {
                                test = !(pattern.Length == patternIndex);
                                if (!test) {
                                    patternIndex--;
                                    break;
                                }
                                patternIndex++;
                                test = !(pattern[patternIndex] == ClassEndChar);
                                if (!test) {
                                    break;
                                }
                            }

                            patternIndex++;
                            textIndex++;
                        }
                        else {
                            // Any other pattern character must equal the text character exactly.
                            test = pattern[patternIndex] == text[textIndex];
                            if (!test) {
                                return false;
                            }
                            patternIndex++;
                            textIndex++;
                        }
                    }
                }
            }
        }

        internal static char NegationChar = '^';
        /// <summary>
        /// HasWildcards in FileListArchive also treats this character as a wildcard.
        /// </summary>
        internal static char ClassStartChar = '<';
        internal static char ClassEndChar = '>';
    }
}
