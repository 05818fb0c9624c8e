using System;
using System.Collections;

namespace Veltario.Ftp
{
	/// <summary>
	/// A tokenizer, a la Java.
	/// Modeled after http://java.sun.com/j2se/1.3/docs/api/java/util/StringTokenizer.html
	/// Note: tokenizer does not respect delimiters within quotes...
	/// </summary>
	public class Tokenizer
	{
		public Tokenizer(string source) : this(source, null)
		{
		}

		public Tokenizer(string source, string delimiters)
		{
			// do a preliminary tokenization to avoid having to retokenize on every
			// call to NextToken()
			Initialize(source, delimiters);
		}

		/// <summary>
		/// Splits once up front and records where each token begins in the source, so Rest can
		/// return the raw tail.
		/// </summary>
		private void  Initialize(string source, string delimiters)
		{
			this.source = source;
			if (delimiters != null && delimiters != string.Empty)
			{
				this.delimiters = delimiters;
			}
			else 
			{
				// A null or empty delimiter set falls back to whitespace.
				this.delimiters = " \t\n\r\f";
			}

			ArrayList tokenList = new ArrayList();
			ArrayList tokenIndex = new ArrayList();
			int tokenListIndex = - 1;
			// A null source throws here.
			string[] tokens = source.Split(this.delimiters.ToCharArray());
			for (int i = 0; i < tokens.Length; ++i)
			{
				String s = tokens[i];
				if (s != string.Empty)
				{
					// only increment the actual token index for non-blank strings
					tokenListIndex ++;
					tokenIndex.Add(tokenListIndex);
					// add the element to the array list
					tokenList.Add(s);
					// The running index ends on the last character of the token, so the next
					// delimiter step lands on the next start.
					tokenListIndex += s.Length;
				}
				else
				{
					// a blank string stands for one more delimiter
					tokenListIndex ++;
				}
			}
			this.tokenList = new string[tokenList.Count];
			for (int i = 0; i < tokenList.Count; ++i)
			{
				this.tokenList[i] = (string)tokenList[i];
			}
			this.tokenIndex = new int[tokenIndex.Count];
			for (int i = 0; i < tokenIndex.Count; ++i)
			{
				this.tokenIndex[i] = (int)tokenIndex[i];
			}
		}


		private long nextInPos = 0;
		private string delimiters = " \t\n\r\f";
		private string[] tokenList = null;
		private int[] tokenIndex = null;
		private string source = null;

		/// <summary>
		/// Return  any  more  tokens delimited by our list of delimeters
		/// </summary>
		/// <returns>the next token in the tokenizer</returns>
		/// <exception cref="ArgumentOutOfRangeException">trying to go past last token</exception>
		public string  NextToken()
		{
			if (!HasMoreTokens())
				throw new ArgumentOutOfRangeException();
			return tokenList[nextInPos ++];
		}

		/// <summary>
		/// Return whether there are more tokens
		/// </summary>
		/// <returns>whether or not there's some left to return</returns>
		public bool  HasMoreTokens()
		{
			return nextInPos < tokenList.Length;
		}

		/// <summary>
		/// Return the total count of tokens
		/// </summary>
		/// <returns>the total count of tokens</returns>
		public int Count
		{
			get
			{
				return tokenList.Length;
			}
		}

		/// <summary>
		/// Return the rest of the tokens as one string
		/// </summary>
		/// <returns>the rest of the tokens that have not yet been called by NextToken()</returns>
		/// <remarks>
		/// sometimes it's useful to get the "rest" of the tokens in a known format, especially
		/// in a situation where you're tokenizing something that has a bunch of tokens
		/// followed by a filename, e.g. "PORTCLIENTHOST,PORT filename..." or
		/// "213-total blocks 2" maps to two tokens and then the "rest".
		/// </remarks>
		public string  Rest()
		{
			// Once all tokens are used, the result is empty instead of an error.
			if (nextInPos >= tokenList.Length)
				return string.Empty;
			else
				return source.Substring(tokenIndex[nextInPos]);
		}

	}
}
