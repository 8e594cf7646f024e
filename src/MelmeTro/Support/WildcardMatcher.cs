namespace MelmeTro.Support {
    /// <summary>
    /// Glob matcher: '*' matches any run, '?' matches one character, and &lt;...&gt; is a character
    /// class with ranges such as &lt;a-z&gt;.
    /// </summary>
    internal sealed class WildcardMatcher {
        internal static bool MatchesPattern(string l, string P) {
            int g = 0, h = 0;
            while (true) {
                bool k = !(P.Length == g);
                if (!k) {
                    return l.Length == h;
                }
                k = (l.Length != h || P[g] == '*');
                if (!k) {
                    return false;
                }

                k = !(P[g] == '*');
                if (!k) {
                    g++;
                    k = !(P.Length == g);
                    if (!k) {
                        return true;
                    }

                    while (true) {
                        // Backtracks by trying the rest of the pattern at each remaining suffix of
                        // l.
                        k = !MatchesPattern(StringUtil.Substring(l, h), StringUtil.Substring(P, g));
                        if (!k) {
                            return true;
                        }
                        k = !(l.Length == h);
                        if (!k) {
                            return false;
                        }
                        h++;
                    }
                }
                else {
                    k = !(P[g] == '?');
                    if (!k) {
                        g++;
                        h++;
                    }
                    else {
                        k = !(P[g] == ClassStartChar);
                        if (!k) {
                            g++;
                            while (true) {
                                k = P[g] != ClassEndChar && !(P.Length == g);
                                if (!k) {
                                    return false;
                                }
                                k = !(P[g] == l[h]);
                                if (!k) {
                                    break;
                                }
                                k = !(P[g + 1] == '-');
                                if (!k) {
                                    k = P.Length > g + 2;
                                    if (!k) {
                                        return false;
                                    }
                                    char d = P[g + 2];
                                    k = P[g] > l[h] || d < l[h];
                                    if (!k) {
                                        break;
                                    }
                                    k = P[g] < l[h] || d > l[h];
                                    if (!k) {
                                        break;
                                    }
                                    g += 2;
                                }
                                g++;
                            }

                            // Skips to the closing '>', so matching continues after the class.
                            while (true) {
                                k = !(P.Length == g);
                                if (!k) {
                                    g--;
                                    break;
                                }
                                g++;
                                k = !(P[g] == ClassEndChar);
                                if (!k) {
                                    break;
                                }
                            }

                            g++;
                            h++;
                        }
                        else {
                            k = P[g] == l[h];
                            if (!k) {
                                return false;
                            }
                            g++;
                            h++;
                        }
                    }
                }
            }
        }

        internal static char NegationChar = '^';
        internal static char ClassStartChar = '<';
        internal static char ClassEndChar = '>';
    }
}
