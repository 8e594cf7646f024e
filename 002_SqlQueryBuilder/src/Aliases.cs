// 001's names for the statement parser's types (001 and 002 are one parser; 002 runs).
global using StringUtil = MelmeTro.Support.StringUtil;
