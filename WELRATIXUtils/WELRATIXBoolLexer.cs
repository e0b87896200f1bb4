namespace WELRATIXUtils
{
	using System;
	using System.IO;
	using System.Text;

	using antlr;

	/// <summary>
	/// Splits a boolean query into the tokens of WELRATIXBoolTokenTypes. It reads one character at
	/// a time and stops right after a semicolon, so the next query is read from the same input.
	/// A bare word ends at the character after it, which is kept for the next token: Mono's
	/// console reader cannot peek.
	/// </summary>
	public class WELRATIXBoolLexer : TokenStream
	{
		private TextReader input;
		private int next = -2;     // the character read past a bare word, -2 when none

		public WELRATIXBoolLexer(TextReader input)
		{
			this.input = input;
		}

		private int Read()
		{
			int c = next == -2 ? input.Read() : next;
			next = -2;
			return c;
		}

		public Token nextToken()
		{
			int c = Read();
			while (c != -1 && Char.IsWhiteSpace((char)c))
				c = Read();

			switch (c)
			{
				case -1: return new Token(WELRATIXBoolTokenTypes.EOF, null);
				case ';': return new Token(WELRATIXBoolTokenTypes.SEMI, ";");
				case '|': return new Token(WELRATIXBoolTokenTypes.UOR, "|");
				case '&': return new Token(WELRATIXBoolTokenTypes.UAND, "&");
				case '!': return new Token(WELRATIXBoolTokenTypes.UNOT, "!");
				case '(': return new Token(WELRATIXBoolTokenTypes.LPAREN, "(");
				case ')': return new Token(WELRATIXBoolTokenTypes.RPAREN, ")");
				case '"': return QuotedTag();
			}
			if (!IsWordChar(c))
				throw new TokenStreamException("unexpected char: '" + (char)c + "'");

			// A bare word: a keyword in any case, or else a tag
			StringBuilder word = new StringBuilder();
			for (; IsWordChar(c); c = input.Read())
				word.Append((char)c);
			next = c;
			switch (word.ToString().ToLower())
			{
				case "or": return new Token(WELRATIXBoolTokenTypes.OR, word.ToString());
				case "and": return new Token(WELRATIXBoolTokenTypes.AND, word.ToString());
				case "not": return new Token(WELRATIXBoolTokenTypes.NOT, word.ToString());
			}
			return new Token(WELRATIXBoolTokenTypes.TAG, word.ToString());
		}

		// A double-quoted tag name, quotes dropped; a backslash takes the next character as it is
		private Token QuotedTag()
		{
			StringBuilder tag = new StringBuilder();
			for (int c = Read(); c != '"'; c = Read())
			{
				if (c == '\\')
					c = Read();
				if (c == -1)
					throw new TokenStreamException("unexpected end of input in a tag name");
				tag.Append((char)c);
			}
			return new Token(WELRATIXBoolTokenTypes.TAG, tag.ToString());
		}

		private static bool IsWordChar(int c)
		{
			return c != -1 && (Char.IsLetterOrDigit((char)c) || c == '_');
		}
	}
}
