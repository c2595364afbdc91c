using System;

namespace HtmlAgilityPack
{
	/// <summary>
	/// Represents the type of attribute value delimiter.
	/// </summary>
	public enum AttributeValueQuote
	{
		/// <summary>
		/// A single-quote delimiter: '
		/// </summary>
		SingleQuote,
		/// <summary>
		/// A double-quote delimiter: "
		/// </summary>
		DoubleQuote,
		/// <summary>
		/// Unknown delimiter or needs to be guessed
		/// </summary>
		None,
		/// <summary>
		/// attribute without a value: &lt;div nowrap&gt;&lt;/div&gt;
		/// </summary>
		WithoutValue,
		/// <summary>
		/// attribute is self contained: &lt;div attr /&gt; - not official
		/// </summary>
		Initial,
	}

    /// <summary>
    /// Represents the type of an HTML element.
    /// </summary>
    [Flags]
    public enum HtmlElementFlag
    {
        /// <summary>
        /// The element's text is available as a CDATA block.
        /// </summary>
        CData = 1,
        /// <summary>
        /// The element is empty.
        /// </summary>
        Empty = 2,
        /// <summary>
        /// The element is closed.
        /// </summary>
        Closed = 4,
        /// <summary>
        /// The element can overlap.
        /// </summary>
        CanOverlap = 8
    }

	/// <summary>
	/// Specifies a HTML node type.
	/// </summary>
	public enum HtmlNodeType
	{
		/// <summary>
		/// The node is the root of a document.
		/// </summary>
		Document,
		/// <summary>
		/// The node is an element.
		/// </summary>
		Element,
		/// <summary>
		/// The node is comment.
		/// </summary>
		Comment,
		/// <summary>
		/// The node is a text node.
		/// </summary>
		Text,
	}

	/// <summary>
	/// Represents a syntax error understood by the library.
	/// </summary>
	public enum HtmlParseErrorCode
	{
		/// <summary>
		/// syntax error
		/// </summary>
		TagNotClosed,
		/// <summary>
		/// Values are implicit and follow declaration order, so TagNotClosed is 0 and TagNotOpened
		/// 1. Inserting or reordering members renumbers every later code.
		/// </summary>
		TagNotOpened,
		CharsetMismatch,
		EndTagNotRequired,
		/// <summary>
		/// As the last member this is 4. Append new codes after it so that stored or compared
		/// numbers keep their meaning.
		/// </summary>
		EndTagInvalidHere,
	}
}
