/*
 * Reads an XML settings profile from disk, strips characters XML forbids, and offers typed get and
 * set calls addressed by element paths. The constructor only builds an in-memory copy of the
 * cleaned file in ContentStream. LoadDocument must run before any lookup, since it parses that
 * stream into Document. Getters resolve paths through FindNode and setters through
 * WriteValueAtPath, both walking from the document element through RootElementName and then the
 * key. SaveDocument writes Document back to ProfilePath and refreshes ContentStream from it, so a
 * later LoadDocument reads the saved state.
 */
namespace App.Data
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.Data;
	using System.Globalization;
	using System.Text;
	using System.Windows.Forms;
	using System.Xml;
	using System.Text.RegularExpressions;
	using System.IO;
	using System.Security;
	using System.Runtime.InteropServices;

	public class XmlProfile
	{
        public XmlDocument Document;
        public string ProfilePath;
        public string RootElementName;
        public bool UseSlashPaths;
        public MemoryStream ContentStream;
        public XmlReader Reader;
        public XmlWriter Writer;
        public XmlReaderSettings ReaderSettings;
        public XmlWriterSettings WriterSettings;

		public XmlProfile(string Filename, string Root, [MarshalAs(UnmanagedType.U1)] bool splitKey)
		{
            string strFileText = null;
			byte[] tempBytes = null;
            this.ProfilePath = Filename;
			this.RootElementName = Root;
            this.UseSlashPaths = splitKey;
			// The whole file is read here, so a missing or unreadable file throws from the
			// constructor, before any document exists.
			strFileText = File.ReadAllText(Filename, Encoding.UTF8);
			// Cleaning happens on the text before it becomes bytes, so ContentStream never holds
			// the removed characters.
			tempBytes = Encoding.UTF8.GetBytes(this.RemoveInvalidXmlChars(strFileText));
            this.ContentStream = new MemoryStream(tempBytes);
            this.ContentStream.Flush();
            this.ContentStream.Position = 0;
            this.Document = new XmlDocument();
            this.ReaderSettings = new XmlReaderSettings();
            this.ReaderSettings.CheckCharacters = false;
            this.WriterSettings = new XmlWriterSettings();
            this.WriterSettings.Indent = true;
            this.WriterSettings.NewLineOnAttributes = true;
            this.WriterSettings.CheckCharacters = false;
            this.WriterSettings.Encoding = Encoding.UTF8;
		}

		public string RemoveInvalidXmlChars(string strFileText)
		{
			Match match = null;
			IEnumerator matchEnumerator = null;
			StringBuilder report = null;
			Regex regex = null;
			// Anything outside tab, LF, CR, U+0020 to U+D7FF and U+E000 to U+FFFD matches.
			// Surrogate code units fall in neither range, so characters above U+FFFF are removed
			// as well.
			string InvalidXmlChars = "[^\\u0009\\u000a\\u000d\\u0020-\\uD7FF\\uE000-\\uFFFD]";
			regex = new Regex(InvalidXmlChars);
			try
			{
				// The report and dialog appear only when at least one character matches; clean
				// text is returned unchanged with no dialog.
				if ((regex.IsMatch(strFileText)))
				{
					report = new StringBuilder();
					matchEnumerator = regex.Matches(strFileText).GetEnumerator();
					while (matchEnumerator.MoveNext())
					{
						match = (Match)(matchEnumerator.Current);
						// Each match gets its own report line with its position in the original
						// text, before anything is removed.
						report.AppendLine((string.Format("- Found \'{0}\' at position {1} with length {2}", match.Value, match.Index, match.Length)));
					}
					MessageBox.Show(null, "Invalid XML characters detected in profile " + this.ProfilePath + "\n" + "\n" + report.ToString()+"\nThese characters will be automatically deleted!", "XMLNetProfile", MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
					return System.Text.RegularExpressions.Regex.Replace(strFileText, InvalidXmlChars, string.Empty);
				}
				return strFileText;
			}
			catch (ArgumentNullException ae)
			{
				// A null input surfaces as an XmlException that wraps the original exception.
				throw new XmlException("from 'CleanInvalidXmlChars()': Error in XML profile validator", ae);
			}

		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool LoadDocument()
		{
			bool result = true;
			XmlException error = null;
			try
			{
				try
				{
					// The stream is rewound, so a second load reads the whole profile again.
					this.ContentStream.Position = 0;
					this.Reader = XmlReader.Create(this.ContentStream, this.ReaderSettings);
					// Load replaces whatever Document held, so values set but not saved are lost
					// on reload.
					this.Document.Load(this.Reader);
				}
				catch (XmlException Ex)
				{
					// Only XML parse errors are caught and turned into a false result. Other
					// exceptions propagate after the finally block closes the reader.
					error = Ex;
					MessageBox.Show("Warning - " + error.Message, "XMLNetProfile");
					result = false;
				}
			}
			finally
			{
				if ((this.Reader != null))
				{
					this.Reader.Close();
				}
			}
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool SaveDocument()
		{
			bool result = true;
			XmlException error = null;
			try
			{
				try
				{
                    // This creates or overwrites the file at ProfilePath with the indented form,
                    // one attribute per line.
                    this.Writer = XmlWriter.Create(this.ProfilePath, this.WriterSettings);
					this.Document.WriteTo(this.Writer);
				}
				catch (XmlException Ex)
				{
					error = Ex;
					MessageBox.Show("Warning - " + error.Message, "XMLNetProfile");
					result = false;
				}
			}
			finally
			{
				if ((this.Writer != null))
				{
					// Closing the writer flushes its buffered output into the file.
					this.Writer.Close();
				}
				if ((this.ContentStream != null))
				{
					// The content stream is closed here and replaced by the saved document, which
					// a later LoadDocument reads.
					this.ContentStream.Close();
					// The replacement stream holds Document.OuterXml, which is unindented. It is
					// built even when writing failed, so it mirrors memory, not the file.
					this.ContentStream = new MemoryStream(Encoding.UTF8.GetBytes(this.Document.OuterXml));
				}
			}
			return result;
		}


		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetBoolOrDefault(string Key, [MarshalAs(UnmanagedType.U1)] bool DefValue)
		{
			bool result = false;
			XmlNode node = null;
			node = this.FindNode(Key);
			result = DefValue;
			// The default is used only when the node is missing; a present node always decides the
			// result.
			if ((node != null))
			{
				// This is an exact, case-sensitive match against "True", which SetBool writes.
				// Text such as "true" or "1" reads as false.
				if ((node.InnerText == (true).ToString()))
				{
					result = true;
				}
				else
				{
					result = false;
				}
			}
			return result;
		}


		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetBool(string Key)
		{
			return this.GetBoolOrDefault(Key, false);
		}

		public int GetIntOrDefault(string Key, int DefValue)
		{
			XmlNode node = null;
			node = this.FindNode(Key);
			int result = DefValue;
			if ((node != null))
			{
				// Parsing uses the current culture. Empty or non-numeric text throws
				// FormatException instead of giving the default, and values beyond the int range
				// throw OverflowException.
				result = System.Convert.ToInt32(node.InnerText);
			}
			return result;
		}

		public int GetInt(string Key)
		{
			return this.GetIntOrDefault(Key, 0);
		}

		public double GetDoubleOrDefault(string Key, double DefValue)
		{
			XmlNode node = null;
			node = this.FindNode(Key);
			double result = DefValue;
			if ((node != null))
			{
				// This parses with the invariant culture, matching SetDouble; a comma is read as the
				// decimal point, as files written under a comma-decimal culture hold "1,5".
				result = System.Convert.ToDouble(node.InnerText.Replace(',', '.'), CultureInfo.InvariantCulture);
			}
			return result;
		}

		public double GetDouble(string Key)
		{
			return this.GetDoubleOrDefault(Key, 0);
		}

		public string GetStringOrDefault(string Key, string DefValue)
		{
			string result = null;
			XmlNode node = null;
			result = null;
			node = this.FindNode(Key);
			result = DefValue;
			if ((node != null))
			{

				// InnerText joins the text of every descendant, so a node with child elements
				// returns their concatenated text.
				result = node.InnerText;

			}
			return result;
		}

		public string GetString(string Key)
		{
			return this.GetStringOrDefault(Key, "");
		}

		public void SetBool(string Key, [MarshalAs(UnmanagedType.U1)] bool Value)
		{
			this.SetString(Key, Value.ToString());
		}

		public void SetInt(string Key, int Value)
		{
			this.SetString(Key, Value.ToString());
		}

		public void SetDouble(string Key, double Value)
		{
			// The value is formatted with the invariant culture, so 1.5 is "1.5" under any culture.
			this.SetString(Key, Value.ToString(CultureInfo.InvariantCulture));
		}

		public void SetString(string Key, string Value)
		{
			this.WriteValueAtPath(Key, Value);
		}

		/// <summary>
		/// Find a node in the Xml Tree
		/// </summary>
		/// <param name="key">Path to the Node</param>
		/// <returns>XmlNode describing the Node, or null if it does not exist</returns>
		public XmlNode FindNode(string key)
		{
			XmlNode child = null, node = null;
            StringCollection strc = new StringCollection();

            node = null;
            IEnumerator enumerator = null;
            char[] KeySep = {'/'};
            String strTmp = null;
            child = null;

            // The root name is the first segment, looked up as a child of the document element.
            // With root "Settings" and key "A/B", the walk is DocumentElement, then Settings, then
            // A, then B.
            strc.Add(this.RootElementName);
            if (UseSlashPaths)
                strc.AddRange(key.Split(KeySep));
            else
                strc.Add(key);
            node = this.Document.DocumentElement;
            try
            {
                enumerator = ((IEnumerable)strc).GetEnumerator();
                while (enumerator.MoveNext())
                {
                    strTmp = (string)enumerator.Current;
                    // Once a segment is not found, node stays null and the remaining segments are
                    // skipped, so the method returns null.
                    if (node != null)
                    {
                        child = node.FirstChild;
                        while (child != null)
                        {
                            // Only direct children are compared, and the first with a matching
                            // name wins when names repeat.
                            if (child.Name == strTmp)
                            {
                                break;
                            }
                            child = child.NextSibling;
                        }
                        node = child;
                    }
                }
            }
            finally
            {
                IDisposable disposable = enumerator as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
			return node;
		}

		/// <summary>
		/// Write value to the node of the Xml tree
		/// </summary>
		/// <param name="key">Path to the Node</param>
		/// <param name="value">value to write at the Node</param>
		public void WriteValueAtPath(string key, string value)
		{
			XmlNode node = null, child = null;
            StringCollection strc = new StringCollection();
            IEnumerator enumerator = null;
            string strItem = null;
            char[] KeySep = {'/'};
            node = null;
            enumerator = null;
            strItem = null;
            child = null;
            strc.Add(this.RootElementName);
            if (UseSlashPaths)
                strc.AddRange(key.Split(KeySep));
            else
                strc.Add(key);
            node = this.Document.DocumentElement;
            if (node == null)
            {
                // An empty document gets a "profile" root element, and the path below it is then
                // built from RootElementName down.
                node = this.Document.CreateElement("profile");
                this.Document.AppendChild(node);
            }
        
            enumerator = ((IEnumerable)strc).GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    strItem = (string)enumerator.Current;
                    child = node.FirstChild;
                    while (child != null)
                    {
                        if (child.Name == strItem)
                        {
                            break;
                        }
                        child = child.NextSibling;
                    }
                    // A missing segment is created and appended as the last child, so later reads
                    // find it by the same first-match walk.
                    if (child == null)
                    {
                        child = this.Document.CreateElement(strItem);
                        node.AppendChild(child);
                    }
                    node = child;
                }
            }
            finally
            {
                IDisposable disposable = enumerator as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
            // Setting InnerText replaces every child of the node, so writing to a path that has
            // child elements removes them.
            node.InnerText = value;

		}
	}
}
