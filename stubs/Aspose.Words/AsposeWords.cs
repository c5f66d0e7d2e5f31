// Stand-in for Aspose.Words, whose package needs a paid licence key. Document reads RTF (text,
// paragraphs, page breaks, page setup, and \field groups: MERGEFIELD, DATE and TIME become
// FieldStart, code Runs, FieldSeparator, result Runs (one per group of the result) and FieldEnd
// nodes) or plain text; a file whose content is not in the given load format is refused, and
// binary Word and DOCX files are not read here. It fills merge fields (MailMerge.Execute) and
// saves its text in the Aspose.Pdf XML form (a Section per page, a Text with a Segment per line)
// that the Aspose.Pdf stand-in binds. License.SetLicense refuses, as the real library does without
// its licence file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Aspose.Words.Fields;

namespace Aspose.Words
{
	public enum LoadFormat { Auto, Doc, Docx, Rtf, Text }

	public enum SaveFormat { Doc, Docx, Rtf, Pdf, AsposePdf }

	public enum NodeType { Any, Document, Section, Paragraph, Run, FieldStart, FieldSeparator, FieldEnd }

	public class License
	{
		public void SetLicense(string licenseName)
		{
			throw new InvalidOperationException("Aspose.Words licence " + licenseName + " is not valid");
		}
	}

	public abstract class Node
	{
		internal Paragraph Parent;

		public abstract NodeType NodeType { get; }

		/// <summary>
		/// Paragraphs get no Parent here, so a Paragraph's NextSibling is always null, unlike
		/// Aspose.Words, where it gives the next node of the body.
		/// </summary>
		public Node NextSibling
		{
			get
			{
				if (Parent == null) return null;
				int i = Parent.Children.IndexOf(this);
				return i + 1 < Parent.Children.Count ? Parent.Children[i + 1] : null;
			}
		}

		public virtual string GetText()
		{
			return string.Empty;
		}
	}

	public class Run : Node
	{
		public Run(string text)
		{
			Text = text;
		}

		public string Text { get; set; }

		public override NodeType NodeType { get { return NodeType.Run; } }

		public override string GetText()
		{
			return Text;
		}
	}

	public class Paragraph : Node
	{
		internal readonly List<Node> Children = new List<Node>();

		public override NodeType NodeType { get { return NodeType.Paragraph; } }

		internal void Add(Node node)
		{
			node.Parent = this;
			Children.Add(node);
		}

		/// <summary>The shown text: runs inside a field's code are left out.</summary>
		public override string GetText()
		{
			StringBuilder text = new StringBuilder();
			Stack<bool> inCode = new Stack<bool>();
			foreach (Node node in Children)
			{
				switch (node.NodeType)
				{
					case NodeType.FieldStart: inCode.Push(true); break;
					case NodeType.FieldSeparator: if (inCode.Count > 0) { inCode.Pop(); inCode.Push(false); } break;
					case NodeType.FieldEnd: if (inCode.Count > 0) inCode.Pop(); break;
					default: if (!inCode.Contains(true)) text.Append(node.GetText()); break;
				}
			}
			return text.ToString();
		}
	}

	public class NodeCollection : IEnumerable
	{
		private List<Node> m_nodes;

		internal NodeCollection(List<Node> nodes)
		{
			m_nodes = nodes;
		}

		public int Count { get { return m_nodes.Count; } }

		public Node this[int index] { get { return m_nodes[index]; } }

		public IEnumerator GetEnumerator()
		{
			return m_nodes.GetEnumerator();
		}
	}

	/// <summary>Page size and margins in points; negative when the document sets none.</summary>
	public class PageSetup
	{
		public double TopMargin = -1, BottomMargin = -1, LeftMargin = -1, RightMargin = -1, PageWidth = -1, PageHeight = -1;
	}

	public class Section
	{
		private PageSetup m_pageSetup = new PageSetup();

		public PageSetup PageSetup { get { return m_pageSetup; } }
	}

	public class Document
	{
		internal readonly List<Paragraph> Paragraphs = new List<Paragraph>();
		/// <summary>
		/// The stub always holds exactly one Section, and RTF page setup is written to it, whereas
		/// Aspose.Words builds one per section of the document.
		/// </summary>
		private readonly List<Section> m_sections = new List<Section> { new Section() };
		private readonly MailMerge m_mailMerge;

		/// <summary>
		/// The password is ignored here; Aspose.Words uses it to open encrypted documents.
		/// </summary>
		public Document(string fileName, LoadFormat loadFormat, string password)
		{
			string text = File.ReadAllText(fileName, Encoding.GetEncoding(1252));
			LoadFormat content = text.TrimStart().StartsWith(@"{\rtf") ? LoadFormat.Rtf
				: text.StartsWith("\u00D0\u00CF\u0011\u00E0") ? LoadFormat.Doc
				: text.StartsWith("PK") ? LoadFormat.Docx : LoadFormat.Text;
			if (loadFormat != LoadFormat.Auto && loadFormat != LoadFormat.Text && loadFormat != content)
			{
				throw new InvalidDataException("The document " + fileName + " is not in the " + loadFormat + " format");
			}
			if (content == LoadFormat.Doc || content == LoadFormat.Docx)
			{
				throw new NotSupportedException("Only RTF and plain text documents are read here");
			}
			if (content == LoadFormat.Rtf && loadFormat != LoadFormat.Text)
			{
				new RtfReader(text, this).Read();
			}
			else
			{
				foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
				{
					Paragraph p = new Paragraph();
					p.Add(new Run(line));
					Paragraphs.Add(p);
				}
			}
			m_mailMerge = new MailMerge(this);
		}

		public IList<Section> Sections { get { return m_sections; } }

		public MailMerge MailMerge { get { return m_mailMerge; } }

		/// <summary>
		/// isDeep is ignored, and the search always reaches into each paragraph's children. In
		/// Aspose.Words, false returns only the immediate children, which for a Document are its
		/// Sections.
		/// </summary>
		public NodeCollection GetChildNodes(NodeType nodeType, bool isDeep)
		{
			List<Node> nodes = new List<Node>();
			foreach (Paragraph p in Paragraphs)
			{
				if (nodeType == NodeType.Paragraph || nodeType == NodeType.Any) nodes.Add(p);
				foreach (Node n in p.Children)
				{
					if (n.NodeType == nodeType || nodeType == NodeType.Any) nodes.Add(n);
				}
			}
			return new NodeCollection(nodes);
		}

		/// <summary>
		/// Aspose.Words writes Doc, Docx, Rtf and Pdf as well; this stub refuses every format but
		/// AsposePdf.
		/// </summary>
		public void Save(Stream stream, SaveFormat saveFormat)
		{
			if (saveFormat != SaveFormat.AsposePdf)
			{
				throw new NotSupportedException("Only the Aspose.Pdf XML form is written");
			}
			List<string> lines = new List<string>();
			foreach (Paragraph p in Paragraphs) lines.Add(p.GetText());
			XElement pdf = new XElement("Pdf", string.Join("\n", lines.ToArray()).Split('\f').Select(page =>
				new XElement("Section", page.Split('\n').Select(line => new XElement("Text", new XElement("Segment", line))))));
			pdf.Save(stream, SaveOptions.DisableFormatting);
		}
	}

	public class MailMerge
	{
		private Document m_doc;
		private List<string> m_mapped = new List<string>();

		internal MailMerge(Document doc)
		{
			m_doc = doc;
		}

		private List<FieldStart> MergeFields()
		{
			List<FieldStart> fields = new List<FieldStart>();
			foreach (FieldStart f in m_doc.GetChildNodes(NodeType.FieldStart, true))
			{
				if (f.FieldType == FieldType.FieldMergeField) fields.Add(f);
			}
			return fields;
		}

		public string[] GetFieldNames()
		{
			List<string> names = new List<string>();
			foreach (FieldStart f in MergeFields()) names.Add(f.MergeFieldName);
			return names.ToArray();
		}

		/// <summary>The names of the merge fields that Execute has filled.</summary>
		public string[] MappedDataFields
		{
			get { return m_mapped.ToArray(); }
		}

		/// <summary>Puts each value in place of the merge fields of the same name.</summary>
		public void Execute(string[] fieldNames, object[] values)
		{
			foreach (FieldStart f in MergeFields())
			{
				int k = Array.FindIndex(fieldNames, n => string.Equals(n, f.MergeFieldName, StringComparison.OrdinalIgnoreCase));
				if (k < 0) continue;
				List<Node> children = f.Parent.Children;
				int start = children.IndexOf(f);
				int end = start;
				while (end < children.Count && children[end].NodeType != NodeType.FieldEnd) end++;
				children.RemoveRange(start, Math.Min(end, children.Count - 1) - start + 1);
				Run value = new Run(values[k] == null ? string.Empty : values[k].ToString());
				value.Parent = f.Parent;
				children.Insert(start, value);
				if (!m_mapped.Contains(f.MergeFieldName)) m_mapped.Add(f.MergeFieldName);
			}
		}
	}

	/// <summary>Reads the text, paragraphs, page setup and fields of an RTF document.</summary>
	internal class RtfReader
	{
		private static readonly string[] SkippedGroups = { "fonttbl", "colortbl", "stylesheet", "info", "pict", "header", "footer", "listtable", "listoverridetable", "*" };

		private string m_s;
		private int m_i;
		private Document m_doc;
		private Paragraph m_para = new Paragraph();
		private Run m_run;
		private bool m_collecting;

		public RtfReader(string text, Document doc)
		{
			m_s = text;
			m_doc = doc;
		}

		public void Read()
		{
			m_i = m_s.IndexOf('{') + 1;
			ReadGroup();
			m_doc.Paragraphs.Add(m_para);
		}

		private void ReadGroup()
		{
			while (m_i < m_s.Length)
			{
				char c = m_s[m_i];
				if (c == '{')
				{
					m_i++;
					string word = PeekWord();
					if (word == "field") ReadField();
					else if (Array.IndexOf(SkippedGroups, word) >= 0) SkipGroup();
					else ReadGroup();
				}
				else if (c == '}')
				{
					m_i++;
					return;
				}
				else if (c == '\\')
				{
					string text = ReadControl();
					if (text != null) AddText(text);
				}
				else
				{
					m_i++;
					if (c != '\r' && c != '\n') AddText(c.ToString());
				}
			}
		}

		private void AddText(string text)
		{
			if (m_run == null)
			{
				m_run = new Run(string.Empty);
				m_para.Add(m_run);
			}
			m_run.Text += text;
		}

		private void NewParagraph()
		{
			m_doc.Paragraphs.Add(m_para);
			m_para = new Paragraph();
			m_run = null;
		}

		/// <summary>The control word that opens the group at the read position, or "*".</summary>
		private string PeekWord()
		{
			int j = m_i;
			while (j < m_s.Length && char.IsWhiteSpace(m_s[j])) j++;
			if (j + 1 >= m_s.Length || m_s[j] != '\\') return string.Empty;
			if (m_s[j + 1] == '*')
			{
				return m_s.IndexOf(@"\fldinst", j, Math.Min(12, m_s.Length - j)) == j + 2 ? "fldinst" : "*";
			}
			int k = j + 1;
			while (k < m_s.Length && char.IsLetter(m_s[k])) k++;
			return m_s.Substring(j + 1, k - j - 1);
		}

		private void SkipGroup()
		{
			int depth = 1;
			while (m_i < m_s.Length && depth > 0)
			{
				char c = m_s[m_i++];
				if (c == '\\') m_i++;
				else if (c == '{') depth++;
				else if (c == '}') depth--;
			}
		}

		/// <summary>
		/// Reads one control word or symbol; returns the text it stands for, or null. Paragraph
		/// marks and page setup words are applied here.
		/// </summary>
		private string ReadControl()
		{
			m_i++;
			char c = m_s[m_i];
			if (!char.IsLetter(c))
			{
				m_i++;
				switch (c)
				{
					case '\'':
						string hex = m_s.Substring(m_i, 2);
						m_i += 2;
						return Encoding.GetEncoding(1252).GetString(new[] { Convert.ToByte(hex, 16) });
					case '~': return " ";
					case '_': return "-";
					case '\\': case '{': case '}': return c.ToString();
					case '\r': case '\n': if (m_collecting) return " "; NewParagraph(); return null;
					default: return null;
				}
			}
			int start = m_i;
			while (m_i < m_s.Length && char.IsLetter(m_s[m_i])) m_i++;
			string word = m_s.Substring(start, m_i - start);
			int pstart = m_i;
			if (m_i < m_s.Length && m_s[m_i] == '-') m_i++;
			while (m_i < m_s.Length && char.IsDigit(m_s[m_i])) m_i++;
			int param;
			bool hasParam = int.TryParse(m_s.Substring(pstart, m_i - pstart), out param);
			if (m_i < m_s.Length && m_s[m_i] == ' ') m_i++;

			PageSetup setup = m_doc.Sections[0].PageSetup;
			switch (word)
			{
				case "par": if (m_collecting) return " "; NewParagraph(); return null;
				case "page": return "\f";
				case "line": return "\n";
				case "tab": return "\t";
				case "u":
					if (m_i < m_s.Length && m_s[m_i] != '\\' && m_s[m_i] != '{' && m_s[m_i] != '}') m_i++;
					return ((char)(param < 0 ? param + 65536 : param)).ToString();
				case "margt": setup.TopMargin = param / 20.0; return null;
				case "margb": setup.BottomMargin = param / 20.0; return null;
				case "margl": setup.LeftMargin = param / 20.0; return null;
				case "margr": setup.RightMargin = param / 20.0; return null;
				case "paperw": setup.PageWidth = param / 20.0; return null;
				case "paperh": setup.PageHeight = param / 20.0; return null;
				default: return null;
			}
		}

		/// <summary>
		/// Reads the text of a group to its end, with nested groups and escapes. With runs given, the
		/// text is also cut into runs where a nested group opens or closes.
		/// </summary>
		private string CollectText(List<string> runs = null)
		{
			StringBuilder text = new StringBuilder();
			int depth = 1, runStart = 0;
			while (m_i < m_s.Length)
			{
				char c = m_s[m_i];
				if (runs != null && (c == '{' || c == '}') && text.Length > runStart)
				{
					runs.Add(text.ToString(runStart, text.Length - runStart));
					runStart = text.Length;
				}
				if (c == '{') { depth++; m_i++; }
				else if (c == '}') { m_i++; if (--depth == 0) break; }
				else if (c == '\\')
				{
					if (m_i + 1 < m_s.Length && m_s[m_i + 1] == '*') { m_i += 2; continue; }
					m_collecting = true;
					string t = ReadControl();
					m_collecting = false;
					if (t != null) text.Append(t);
				}
				else
				{
					m_i++;
					if (c != '\r' && c != '\n') text.Append(c);
				}
			}
			return text.ToString();
		}

		/// <summary>Reads a {\field{\*\fldinst ...}{\fldrslt ...}} group into field nodes.</summary>
		private void ReadField()
		{
			string instruction = string.Empty;
			List<string> result = new List<string>();
			while (m_i < m_s.Length)
			{
				char c = m_s[m_i];
				if (c == '{')
				{
					m_i++;
					string word = PeekWord();
					if (word == "fldinst") instruction = CollectText();
					else if (word == "fldrslt") CollectText(result);
					else SkipGroup();
				}
				else if (c == '}') { m_i++; break; }
				else if (c == '\\') ReadControl();
				else m_i++;
			}
			m_para.Add(new FieldStart(instruction.Trim()));
			m_para.Add(new Run(instruction));
			m_para.Add(new FieldSeparator());
			if (result.Count == 0) result.Add(string.Empty);
			foreach (string run in result) m_para.Add(new Run(run));
			m_para.Add(new FieldEnd());
			m_run = null;
		}
	}
}

namespace Aspose.Words.Fields
{
	public enum FieldType { FieldNone, FieldMergeField, FieldDate, FieldTime }

	public class FieldStart : Node
	{
		private string m_instruction;

		internal FieldStart(string instruction)
		{
			m_instruction = instruction;
		}

		public override NodeType NodeType { get { return NodeType.FieldStart; } }

		/// <summary>
		/// Only MERGEFIELD, DATE and TIME are told apart here, and every other field reads as
		/// FieldNone. Aspose.Words has a type for each Word field.
		/// </summary>
		public FieldType FieldType
		{
			get
			{
				string[] words = m_instruction.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				switch (words.Length > 0 ? words[0].ToUpperInvariant() : string.Empty)
				{
					case "MERGEFIELD": return FieldType.FieldMergeField;
					case "DATE": return FieldType.FieldDate;
					case "TIME": return FieldType.FieldTime;
					default: return FieldType.FieldNone;
				}
			}
		}

		internal string MergeFieldName
		{
			get
			{
				string[] words = m_instruction.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				return words.Length > 1 ? words[1].Trim('"') : string.Empty;
			}
		}
	}

	public class FieldSeparator : Node
	{
		public override NodeType NodeType { get { return NodeType.FieldSeparator; } }
	}

	public class FieldEnd : Node
	{
		public override NodeType NodeType { get { return NodeType.FieldEnd; } }
	}
}
