// Stand-in for the ANTLR 2 C# runtime (namespace antlr): the tree nodes that the parser builds,
// the factory that links them and the exceptions, with only the members that WELRATIXUtils calls.
namespace antlr.collections
{
	public interface AST
	{
		int Type { get; }
		string getText();
		void setText(string text);
		void setType(int type);
		AST getFirstChild();
		AST getNextSibling();
	}
}

namespace antlr
{
	using System;
	using antlr.collections;

	public class ASTNode : AST
	{
		private int type;
		private string text;
		internal ASTNode down, right;

		public ASTNode(int type, string text)
		{
			this.type = type;
			this.text = text;
		}

		public int Type
		{
			get { return type; }
		}

		public string getText() { return text; }
		public void setText(string text) { this.text = text; }
		public void setType(int type) { this.type = type; }
		public AST getFirstChild() { return down; }
		public AST getNextSibling() { return right; }

		public override string ToString()
		{
			return text;
		}

		internal ASTNode LastSibling()
		{
			ASTNode n = this;
			while (n.right != null)
				n = n.right;
			return n;
		}
	}

	// The tree under construction in one rule: its root and its last child.
	public class ASTPair
	{
		public AST root;
		public AST child;
	}

	public class ASTFactory
	{
		/// <summary>
		/// The body is empty in this stub; the ANTLR 2 runtime's factory uses the count to size its
		/// table of node types per token type.
		/// </summary>
		public void setMaxNodeType(int t)
		{
		}

		public AST create(Token tok)
		{
			return new ASTNode(tok.Type, tok.getText());
		}

		public void addASTChild(ASTPair currentAST, AST child)
		{
			if (child == null)
				return;
			if (currentAST.root == null)
				currentAST.root = child;
			else if (currentAST.child == null)
				((ASTNode)currentAST.root).down = (ASTNode)child;
			else
				((ASTNode)currentAST.child).right = (ASTNode)child;
			currentAST.child = ((ASTNode)child).LastSibling();
		}

		// The new root takes the tree built so far as its children.
		public void makeASTRoot(ASTPair currentAST, AST root)
		{
			if (root == null)
				return;
			ASTNode old = (ASTNode)currentAST.root;
			if (old != null)
			{
				ASTNode first = ((ASTNode)root).down;
				if (first == null)
					((ASTNode)root).down = old;
				else
					first.LastSibling().right = old;
			}
			currentAST.child = old == null ? null : old.LastSibling();
			currentAST.root = root;
		}
	}

	public class RecognitionException : Exception
	{
		public RecognitionException(string message) : base(message)
		{
		}
	}

	public class MismatchedTokenException : RecognitionException
	{
		public MismatchedTokenException(string[] tokenNames, int expected, int found)
			: base("expecting " + tokenNames[expected] + ", found " + tokenNames[found])
		{
		}
	}

	public class NoViableAltException : RecognitionException
	{
		public NoViableAltException(Token token, string fileName)
			: base("unexpected token: " + (token.getText() ?? "end of input"))
		{
		}

		public NoViableAltException(AST node)
			: base("unexpected AST node: " + node)
		{
		}
	}

	public class TokenStreamException : Exception
	{
		public TokenStreamException(string message) : base(message)
		{
		}
	}
}
