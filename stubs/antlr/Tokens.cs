// Stand-in for the ANTLR 2 C# runtime (namespace antlr): tokens, the token buffer and the
// parser base classes, with only the members that WELRATIXUtils calls.
namespace antlr
{
	using System.Collections;
	using antlr.collections;

	public class Token
	{
		private int type;
		private string text;

		public Token(int type, string text)
		{
			this.type = type;
			this.text = text;
		}

		public int Type
		{
			get { return type; }
		}

		public string getText()
		{
			return text;
		}
	}

	public interface TokenStream
	{
		Token nextToken();
	}

	// Holds the tokens looked at but not yet consumed. A consumed token is dropped only when the
	// next one is asked for, so the stream is never read past the last token matched.
	public class TokenBuffer
	{
		private TokenStream input;
		private ArrayList queue = new ArrayList();
		private int consumed = 0;

		public TokenBuffer(TokenStream input)
		{
			this.input = input;
		}

		public void consume()
		{
			consumed++;
		}

		public Token LT(int i)
		{
			for (; consumed > 0; consumed--)
			{
				if (queue.Count > 0)
					queue.RemoveAt(0);
				else
					input.nextToken();
			}
			while (queue.Count < i)
				queue.Add(input.nextToken());
			return (Token)queue[i - 1];
		}
	}

	public class ParserSharedInputState
	{
		public TokenBuffer input;
	}

	public class LLkParser
	{
		protected ParserSharedInputState inputState;
		protected string[] tokenNames;
		protected ASTFactory astFactory;
		public AST returnAST;

		public LLkParser(ParserSharedInputState state, int k)
		{
			inputState = state;
		}

		public LLkParser(TokenBuffer tokenBuf, int k)
		{
			inputState = new ParserSharedInputState();
			inputState.input = tokenBuf;
		}

		public LLkParser(TokenStream lexer, int k) : this(new TokenBuffer(lexer), k)
		{
		}

		public int LA(int i)
		{
			return LT(i).Type;
		}

		public Token LT(int i)
		{
			return inputState.input.LT(i);
		}

		public void match(int t)
		{
			if (LA(1) != t)
				throw new MismatchedTokenException(tokenNames, t, LA(1));
			inputState.input.consume();
		}

		public string getFilename()
		{
			return null;
		}
	}

	public class TreeParser
	{
		public static readonly AST ASTNULL = new ASTNode(3, "<ASTNULL>");
		protected string[] tokenNames;
		protected AST retTree_;

		protected void match(AST t, int ttype)
		{
			if (t == null || t == ASTNULL || t.Type != ttype)
				throw new MismatchedTokenException(tokenNames, ttype, t == null ? 3 : t.Type);
		}

		public virtual void reportError(RecognitionException ex)
		{
			System.Console.Error.WriteLine(ex.Message);
		}
	}
}
