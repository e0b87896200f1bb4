    /*
     * Parses a boolean tag search expression into an antlr tree, then walks that tree to build SQL
     * condition text. WELRATIXBoolParser is an LL(1) recursive-descent parser in which expr calls
     * or_expr, or_expr calls and_expr, and_expr calls not_expr, and not_expr calls atom, so NOT
     * binds tightest, then AND, then OR. Parentheses re-enter or_expr. Each rule leaves its
     * subtree in returnAST for its caller, and the alternate tokens UOR, UAND and UNOT are retyped
     * to OR, AND and NOT. WELRATIXBoolTreeWalker.expr then recurses over the tree and turns each
     * tag into an EXISTS subquery, so WELRATIXTags must be set before any tag node is walked.
     */
    namespace WELRATIXUtils
    {
		using System;
		using System.Collections;
		using System.Text;
		
		using antlr;
		
		/*
		 * antlr code to parse Photoshop Album boolean searching
		 *
		 * This deals with complex expressions involving tags
		 * with the following logical operators:
		 * NOT, !, UNOT
		 * OR, |, UOR
		 * AND, &, UAND
		 * and ()'s can be used for grouping, though this is optional
		 */
		 
		/** This class defines all rules for WELRATIX boolean search use
		 */
		public 	class WELRATIXBoolParser : antlr.LLkParser
		{
			/// <summary>
			/// Token type numbers. The rules test LA(1) against them, and they index tokenNames_,
			/// so type 4 displays as "semi-colon" and type 6 as "|".
			/// </summary>
			public const int EOF = 1;
			public const int NULL_TREE_LOOKAHEAD = 3;
			public const int SEMI = 4;
			public const int OR = 5;
			public const int UOR = 6;
			public const int AND = 7;
			public const int UAND = 8;
			public const int NOT = 9;
			public const int UNOT = 10;
			public const int TAG = 11;
			public const int LPAREN = 12;
			public const int RPAREN = 13;
			public const int WS = 14;
			public const int ESC = 15;
			public const int HEX_DIGIT = 16;
			

			/// <summary>
			/// Set only by expr and never reset, so once true it stays true for the life of this
			/// parser instance.
			/// </summary>
			private bool exit = false;
			
			public bool Exit
			{
				get
				{
					return exit;
				}
			}

			/// <summary>
			/// Every constructor calls this, so error messages show the readable names from
			/// tokenNames_ and an AST factory exists before any rule builds nodes.
			/// </summary>
			protected void initialize()
			{
				tokenNames = tokenNames_;
				initializeFactory();
			}
			
		/** 
		 * boolean expression must be processed
		 *
		 * both 'exit' and 'exit;' are accepted
		 * as Photoshop Album 3.0 treats 'exit' command
		 * as a boolean search
		 *
		 * @exception RecognitionException
		 * @exception TokenStreamException
		 */
		public void expr()
{
returnAST = null;
antlr.ASTPair currentAST = new antlr.ASTPair();
antlr.collections.AST expr_AST = null;
antlr.collections.AST optionExitThenEOF_AST = null;
string  command;

			
			// The or_expr tree is kept twice: once as the child that becomes this rule's result,
			// and once for the exit check below.
			or_expr();
			optionExitThenEOF_AST = (antlr.collections.AST)returnAST;
			astFactory.addASTChild(currentAST, returnAST);
			{
			// After the expression the input must either end or have a semicolon, so a stray ")"
			// throws here. A semicolon ends the rule, and any tokens after it are left unread.
			switch ( LA(1) )
			{
			case EOF:
			{
				match(EOF);
				break;
			}
			case SEMI:
			{
				match(SEMI);
				break;
			}
			default:
			{
				throw new antlr.NoViableAltException(LT(1), getFilename());
			}
			 }
			}
			
					// This is the root node's text. For the input "Exit" the root is the TAG node,
					// so its text lowercases to "exit". Parentheses add no node, so "(exit)" also
					// matches. For "exit AND x" the root text is "AND", so Exit stays false.
					command = optionExitThenEOF_AST.getText().ToLower();
					if ( command.Equals("exit") )
					{
						exit=true;
					}
					
			expr_AST = (antlr.collections.AST)currentAST.root;
			returnAST = expr_AST;
		}
		
	/** 
	 * boolean operator OR must be processed
	 *
	 * @exception RecognitionException
	 * @exception TokenStreamException
	 */
	public void or_expr()
{
returnAST = null;
antlr.ASTPair currentAST = new antlr.ASTPair();
antlr.collections.AST or_expr_AST = null;
antlr.Token  o1 = null;
antlr.collections.AST o1_AST = null;
antlr.Token  o2 = null;
antlr.collections.AST o2_AST = null;

			
			// makeASTRoot makes each OR node the new root, with the tree built so far as its first
			// child, and the next operand becomes its second child. So "a OR b OR c" becomes
			// OR(OR(a,b),c), which is left-associative.
			and_expr();
			astFactory.addASTChild(currentAST, returnAST);
			while ( LA(1)==OR || LA(1)==UOR ) 
			{
				{
				switch ( LA(1) )
				{
				case OR:  
				{
					o1 = LT(1);
					o1_AST = (antlr.collections.AST)astFactory.create(o1);
					astFactory.makeASTRoot(currentAST, o1_AST);
					match(OR);
					// Sets the node text to "OR" so both spellings produce identical nodes.
					o1_AST.setText("OR");
					break;
				}
				case UOR:  
				{
					o2 = LT(1);
					o2_AST = (antlr.collections.AST)astFactory.create(o2);
					astFactory.makeASTRoot(currentAST, o2_AST);
					match(UOR );
					// The retype matters because the walker has no UOR case and would throw
					// NoViableAltException on an unconverted node.
					o2_AST.setType(OR); o2_AST.setText("OR");
					break;
				}
				default:
				{
					throw new antlr.NoViableAltException(LT(1), getFilename());
				}
				 }
				}
				and_expr();
				astFactory.addASTChild(currentAST, returnAST);
			}
			or_expr_AST = (antlr.collections.AST)currentAST.root;
			returnAST = or_expr_AST;
		}
		
	/** 
	 * boolean operator AND must be processed
	 *
	 * @exception RecognitionException
	 * @exception TokenStreamException
	 */
	public void and_expr()
{
returnAST = null;
antlr.ASTPair currentAST = new antlr.ASTPair();
antlr.collections.AST and_expr_AST = null;
antlr.Token  a1 = null;
antlr.collections.AST a1_AST = null;
antlr.Token  a2 = null;
antlr.collections.AST a2_AST = null;

			
			// Builds the tree the same way as or_expr, but over not_expr operands, so "a OR b AND
			// c" becomes OR(a, AND(b,c)).
			not_expr();
			astFactory.addASTChild(currentAST, returnAST);
			while ( LA(1)==AND || LA(1)==UAND ) 
			{
				{
				switch ( LA(1) )
				{
				case AND:  
				{
					a1 = LT(1);
					a1_AST = (antlr.collections.AST)astFactory.create(a1);
					astFactory.makeASTRoot(currentAST, a1_AST);
					match(AND);
					a1_AST.setText("AND");
					break;
				}
				case UAND:  
				{
					a2 = LT(1);
					a2_AST = (antlr.collections.AST)astFactory.create(a2);
					astFactory.makeASTRoot(currentAST, a2_AST);
					match(UAND );
					// The walker has no UAND case either, so the node is retyped to AND.
					a2_AST.setType(AND); a2_AST.setText("AND");
					break;
				}
				default:
				{
					throw new antlr.NoViableAltException(LT(1), getFilename());
				}
				 }
				}
				not_expr();
				astFactory.addASTChild(currentAST, returnAST);
			}
			and_expr_AST = (antlr.collections.AST)currentAST.root;
			returnAST = and_expr_AST;
		}
		
	/** 
	 * boolean operator NOT must be processed
	 * associates to element to its right
	 *
	 * @exception RecognitionException
	 * @exception TokenStreamException
	 */
	public void not_expr()
{
returnAST = null;
antlr.ASTPair currentAST = new antlr.ASTPair();
antlr.collections.AST not_expr_AST = null;
antlr.Token  l1 = null;
antlr.collections.AST l1_AST = null;
antlr.Token  l2 = null;
antlr.collections.AST l2_AST = null;

			
			// At most one NOT prefix is allowed here, and it becomes the root with the atom as its
			// only child. Because the operand is an atom rather than another not_expr, "NOT NOT a"
			// throws in atom, while "NOT (NOT a)" parses.
			switch ( LA(1) )
			{
			case NOT:  
			{
				l1 = LT(1);
				l1_AST = (antlr.collections.AST)astFactory.create(l1);
				astFactory.makeASTRoot(currentAST, l1_AST);
				match(NOT);
				l1_AST.setText("NOT");
				break;
			}
			case UNOT:  
			{
				l2 = LT(1);
				l2_AST = (antlr.collections.AST)astFactory.create(l2);
				astFactory.makeASTRoot(currentAST, l2_AST);
				match(UNOT );
				// The type is rewritten to NOT as well as the text, because the walker only
				// recognises NOT.
				l2_AST.setType(NOT); l2_AST.setText("NOT");
				break;
			}
			// A tag or "(" needs no prefix. Any other token means no operand can start here.
			case TAG:  case LPAREN:
			{
				break;
			}
			default:
			{
				throw new antlr.NoViableAltException(LT(1), getFilename());
			}
			 }
			atom();
			astFactory.addASTChild(currentAST, returnAST);
			not_expr_AST = (antlr.collections.AST)currentAST.root;
			returnAST = not_expr_AST;
		}
		
	/** 
	 * element processing
	 *
	 * @exception RecognitionException
	 * @exception TokenStreamException
	 */
	public void atom()
{
returnAST = null;
antlr.ASTPair currentAST = new antlr.ASTPair();
antlr.collections.AST atom_AST = null;
antlr.collections.AST  tag_AST = null;

			
			switch ( LA(1) )
			{
			case TAG:  
			{
				tag_AST = (antlr.collections.AST)astFactory.create(LT(1));
				astFactory.addASTChild(currentAST, tag_AST);
				match(TAG);
				atom_AST = (antlr.collections.AST)currentAST.root;
				break;
			}
			// The parentheses are matched and dropped, and the inner or_expr tree becomes this
			// rule's result directly. Grouping therefore shows only in the shape of the tree.
			case LPAREN:  
			{
				match(LPAREN);
				or_expr();
				astFactory.addASTChild(currentAST, returnAST);
				match(RPAREN);
				atom_AST = (antlr.collections.AST)currentAST.root;
				break;
			}
			default:
			{
				throw new antlr.NoViableAltException(LT(1), getFilename());
			}
			 }
			returnAST = atom_AST;
		}
		
	/// <summary>
	/// Display names indexed by token type. The order must follow the constants above.
	/// </summary>
	public static readonly string[] tokenNames_ = new string[] {
		@"""<0>""",
		@"""EOF""",
		@"""<2>""",
		@"""NULL_TREE_LOOKAHEAD""",
		@"""semi-colon""",
		@"""or""",
		@"""|""",
		@"""and""",
		@"""&""",
		@"""not""",
		@"""!""",
		@"""tag name""",
		@"""left paren""",
		@"""right paren""",
		@"""WS""",
		@"""escape sequence""",
		@"""HEX_DIGIT"""
	};
	protected WELRATIXBoolParser(TokenBuffer tokenBuf, int k) : base(tokenBuf, k)
	{
		initialize();
	}
	
	/// <summary>
	/// Lookahead is fixed at 1, which is all the rules use through LA(1) and LT(1).
	/// </summary>
	public WELRATIXBoolParser(TokenBuffer tokenBuf) : this(tokenBuf,1)
	{
	}
	
	protected WELRATIXBoolParser(TokenStream lexer, int k) : base(lexer,k)
	{
		initialize();
	}
	
	public WELRATIXBoolParser(TokenStream lexer) : this(lexer,1)
	{
	}
	
	public WELRATIXBoolParser(ParserSharedInputState state) : base(state,1)
	{
		initialize();
	}
	
	/// <summary>
	/// An existing factory is kept, and its maximum node type is set to HEX_DIGIT (16), the highest
	/// token type.
	/// </summary>
	private void initializeFactory()
	{
		if ( astFactory == null ) {
			astFactory = new ASTFactory();
		}
		initializeASTFactory( astFactory );
	}
	
	static public void initializeASTFactory( ASTFactory factory )
	{
		factory.setMaxNodeType(HEX_DIGIT);
	}	
	}
	
	public class WELRATIXBoolTokenTypes
	{
		/// <summary>
		/// These values must match the constants in WELRATIXBoolParser and WELRATIXBoolTreeWalker. The walker
		/// compares node types from the parser's tree against its own copies of them.
		/// </summary>
		public const int EOF = 1;
		public const int NULL_TREE_LOOKAHEAD = 3;
		public const int SEMI = 4;
		public const int OR = 5;
		public const int UOR = 6;
		public const int AND = 7;
		public const int UAND = 8;
		public const int NOT = 9;
		public const int UNOT = 10;
		public const int TAG = 11;
		public const int LPAREN = 12;
		public const int RPAREN = 13;
		public const int WS = 14;
		public const int ESC = 15;
		public const int HEX_DIGIT = 16;
	}
	
	/*
	 * tree walker for WELRATIX boolean search expression tree
	 */
		
	/** tree walker for WELRATIX boolean searching
	 */
	public 	class WELRATIXBoolTreeWalker : antlr.TreeParser
	{
		/// <summary>
		/// These are the walker's own copies of the parser's token numbers. Node types in the
		/// parser's tree are compared against them.
		/// </summary>
		public const int EOF = 1;
		public const int NULL_TREE_LOOKAHEAD = 3;
		public const int SEMI = 4;
		public const int OR = 5;
		public const int UOR = 6;
		public const int AND = 7;
		public const int UAND = 8;
		public const int NOT = 9;
		public const int UNOT = 10;
		public const int TAG = 11;
		public const int LPAREN = 12;
		public const int RPAREN = 13;
		public const int WS = 14;
		public const int ESC = 15;
		public const int HEX_DIGIT = 16;
		

		/// <summary>
		/// Maps a tag name, taken from the TAG node's string form, to the value that is spliced
		/// into the SQL text.
		/// </summary>
		private System.Collections.Hashtable welratixTags = null;
		/// <summary>
		/// Once set, this is never cleared, and errorMsg keeps appending, so both accumulate over
		/// every call on the same walker.
		/// </summary>
		private bool error = false;
		private string errorMsg = "";

		public System.Collections.Hashtable WELRATIXTags
		{
			set
			{
				welratixTags = value;
			}
		}
		
		public bool Error
		{
			get
			{
				return error;
			}
		}
		
		public string ErrorMsg
		{
			get
			{
				return errorMsg;
			}
		}

		/**
		 * expression tree walker
		 *
		 * @param _t antlr ast (from Object)
		 * @exception RecognitionException 
		 */
		public  string  expr(antlr.collections.AST _t,
	int indent
	)
{
			string eval;
			
			antlr.collections.AST expr_AST_in = null;
			antlr.collections.AST  e1 = null;
			antlr.collections.AST  o1 = null;
			antlr.collections.AST  l1 = null;
			antlr.collections.AST  t1 = null;
			eval = "";
			string e, f1;
			// ind holds this level's indentation. Children are walked with indent + 1, so each
			// nesting level is indented by one more space.
			StringBuilder ind = new StringBuilder(indent);
			ind.Append(' ', indent);
			++indent;
			
			// If a RecognitionException is caught, eval stays "" and the walker skips to the next
			// sibling.
			try {      // for error handling
				if (_t == null) _t = ASTNULL;
				switch ( _t.Type )
				{
				case AND:
				{
					e1 = _t;
					match(_t,AND);
					// Operands are walked left to right. Each recursive call leaves the node after
					// the one it consumed in retTree_, and that node is where the second operand
					// starts.
					_t = _t.getFirstChild();
					e = expr(_t,indent);
					_t = retTree_;
					f1 = expr(_t,indent);
					_t = retTree_;
					// Walking resumes from the operator node's own sibling, so the caller
					// continues after this whole subtree.
					_t = e1;
					_t = _t.getNextSibling();
						// Example: for AND(a,b) at indent 0, ind is empty and the result is "(" +
						// a's text + newline + " AND" + newline + " " + b's text + newline + ")".
						eval =  "(" + e + System.Console.Out.NewLine + ind.ToString() + " AND" + System.Console.Out.NewLine + ind.ToString() + " " + f1 + System.Console.Out.NewLine + ind.ToString() + ")";
					break;
				}
				case OR:
				{
					o1 = _t;
					match(_t,OR);
					_t = _t.getFirstChild();
					e = expr(_t,indent);
					_t = retTree_;
					f1 = expr(_t,indent);
					_t = retTree_;
					_t = o1;
					_t = _t.getNextSibling();
							eval =  "(" + e + System.Console.Out.NewLine + ind.ToString() + " OR" + System.Console.Out.NewLine + ind.ToString() + " " + f1 + System.Console.Out.NewLine + ind.ToString() + ")";
					break;
				}
				case NOT:
				{
					l1 = _t;
					match(_t,NOT);
					_t = _t.getFirstChild();
					e = expr(_t,indent);
					_t = retTree_;
					_t = l1;
					_t = _t.getNextSibling();
							// NOT has a single child, so only one operand is walked.
							eval =  "(NOT" + System.Console.Out.NewLine + ind.ToString() + " " + e + System.Console.Out.NewLine + ind.ToString() + ")";
					break;
				}
				case TAG:
				{
					t1 = _t;
					match(_t,TAG);
					_t = _t.getNextSibling();
					string tag = t1.ToString();
					// For an unknown tag, the bare name is still returned as eval, so the output
					// text stays complete. The failure shows only through Error and ErrorMsg.
					if(welratixTags.ContainsKey( tag ) == false)
					{
							error = true;
							errorMsg += "\"" + tag + "\" is not a tag or collection" + System.Console.Out.NewLine;
							eval=tag;
					}
					else
					{
						// The tag's value from welratixTags is concatenated into the SQL text as it
						// stands. The condition refers to the alias "it", so the outer query must
						// supply an image table under that name.
						eval="EXISTS (Select xif.fImageId FROM xImageFolders AS xif WHERE xif.fImageId=it.fImageId AND xif.fFolderId=" + welratixTags[tag] + ")";
					}
					break;
				}
				default:
				{
					// Any other node type lands here and is caught and reported by the handler
					// below.
					throw new antlr.NoViableAltException(_t);
				}
				 }
			}
			catch (antlr.RecognitionException ex) {
				reportError(ex);
				if (_t != null) {_t = _t.getNextSibling();}
			}
			// Hands the caller the node where walking should resume.
			retTree_ = _t;
			return eval;
		}
		
	/// <summary>
	/// Same name table as the parser's, so reported errors use the same wording.
	/// </summary>
	public static readonly string[] tokenNames_ = new string[] {
		@"""<0>""",
		@"""EOF""",
		@"""<2>""",
		@"""NULL_TREE_LOOKAHEAD""",
		@"""semi-colon""",
		@"""or""",
		@"""|""",
		@"""and""",
		@"""&""",
		@"""not""",
		@"""!""",
		@"""tag name""",
		@"""left paren""",
		@"""right paren""",
		@"""WS""",
		@"""escape sequence""",
		@"""HEX_DIGIT"""
	};
	public WELRATIXBoolTreeWalker()
	{
		tokenNames = tokenNames_;
	}
	
	}
}
