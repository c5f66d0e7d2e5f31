/*
 * Tests a fax number against a mask and, on a match, rewrites it: Evaluate walks the mask
 * character by character over the number's digits, then builds Prepend, the number with
 * StripAtDigitCount characters cut at StripAtPosition and StripTrailingCount cut from its end,
 * then Append, and stores that in EvaluatedResult. Setting Mask recomputes RuleWeight through
 * CalculateRuleWeight.
 */
using System;
using System.Text;
using System.Reflection;

namespace GalraNo.Faxing.FaxInterface
{
	public class FaxDialingRule
	{
		#region variable declaration

		private int m_ruleId;
		private bool m_enabled = true;
		private string m_mask;
		private int m_ruleWeight;
		private int m_stripAtPosition;
		private int m_stripAtDigitCount;
		private string m_prepend;
		private int m_stripTrailingCount;
		private string m_append;

		/// <summary>
		/// After each Evaluate this holds the rewritten number, or the unchanged input when the
		/// rule did not match.
		/// </summary>
		private string m_evaluatedResult = string.Empty;

		#endregion Variable Declarations

		#region Constructors
		#endregion Constructors

		#region Property Definition

		public int RuleId
		{
			get { return m_ruleId; }
			set { m_ruleId = value; }
		}

		public bool Enabled
		{
			get { return m_enabled; }
			set { m_enabled = value; }
		}

		public string Mask
		{
			get { return m_mask; }
			set { m_mask = value; m_ruleWeight = CalculateRuleWeight(); }
		}

		public int RuleWeight
		{
			get { return m_ruleWeight; }
		}

		public int StripAtPosition
		{
			get { return m_stripAtPosition; }
			set { m_stripAtPosition = value; }
		}

		public int StripAtDigitCount
		{
			get { return m_stripAtDigitCount; }
			set { m_stripAtDigitCount = value; }
		}

		public string Prepend
		{
			get { return m_prepend; }
			set { m_prepend = value; }
		}

		public int StripTrailingCount
		{
			get { return m_stripTrailingCount; }
			set { m_stripTrailingCount = value; }
		}

		public string Append
		{
			get { return m_append; }
			set { m_append = value; }
		}

		/// <summary>
		/// Evaluated result after applying matching rule
		/// </summary>
		public string EvaluatedResult
		{
			get { return m_evaluatedResult; }
		}

		#endregion Property Definition

		#region Methods

		/// <summary>
		/// A null faxData or Mask throws before the try; exceptions inside it, such as a non-empty
		/// mask meeting an empty faxData, are logged and give false. An empty mask matches any
		/// input.
		/// </summary>
		public bool Evaluate(string faxData)
		{
			//Checks if faxData matches the rule mask
			//
			//Usage:
			//"?" - any digit
			//"~" - optional digit (meaning it can be a number, but could also be something else)
			//"8885551234" - only matches exactly what's displayed
			//"+" - this will allow anything following this, so our previous mask can actually  be "888~555??????"

			bool match = true;
			int dataPosition = 0;
			int maskPosition = 0;
			int currentMaskPosition = 0;
			bool optionalDigit = false;
			bool datatooshort = false, ismid = false;
			bool anyFollowing = false;
			char[] faxdata = faxData.ToCharArray();
			char[] ruleMask = Mask.ToCharArray();
			m_evaluatedResult = faxData;

			try
			{
				foreach (Char c in ruleMask)
				{
					while ((faxdata[dataPosition] < '0') || (faxdata[dataPosition] > '9'))
					{
						dataPosition++;
						if (dataPosition > faxdata.GetUpperBound(0))
						{
							datatooshort = true;
							break;
						}
					}
					if (datatooshort == true) break;

					switch (c)
					{
						case '0':
						case '1':
						case '2':
						case '3':
						case '4':
						case '5':
						case '6':
						case '7':
						case '8':
						case '9':
							ismid = true;

							bool charMatch = false;

							// In case the number of digits is variable
							if (optionalDigit == false)
								currentMaskPosition = dataPosition;

							// Searches from dataPosition to the window edge widened by '~': mask
							// "1~23" matches "1923" by finding '2' at index 2, and matches "123"
							// by finding it at index 1.
							for (int i = dataPosition; i <= currentMaskPosition; i++)
							{
								if (i > faxdata.GetUpperBound(0)) break;

								if (c == faxdata[i])
								{
									charMatch = true;
									optionalDigit = false;
									dataPosition = i + 1;
									currentMaskPosition = dataPosition;
									break;
								}
							}

							if (!charMatch)
							{
								match = false;
							}

							break;
						case '?':
							// '?' consumes one position without comparing it, since the skip loop
							// above already stopped on a digit.
							dataPosition++;
							optionalDigit = false;
							currentMaskPosition = dataPosition;
							ismid = true;
							break;
						case '~':
							optionalDigit = true;
							currentMaskPosition++;
							ismid = false;
							break;
						case '+':
							// The break below skips maskPosition++, so the leftover check only
							// looks at the last mask character.
							maskPosition = ruleMask.GetUpperBound(0);
							ismid = false;
							anyFollowing = true;
							break;
					}

					if ((!match) || (anyFollowing)) break;

					maskPosition++;

					if (dataPosition > faxdata.GetUpperBound(0))
					{
						datatooshort = true;
						break;
					}

				} // End foreach

				// Has the entire mask been evaluted
				if ((match) && (maskPosition <= ruleMask.GetUpperBound(0)))
				{

					// Data ran out first: any leftover '?' or digit fails, so "12?" against "12"
					// fails while "12~" passes.
					for (int i = maskPosition; i <= ruleMask.GetUpperBound(0); i++)
					{
						if ((ruleMask[i] == '?') || ((ruleMask[i] >= '0') && (ruleMask[i] <= '9')))
						{
							match = false;
						}
					}
				}
				else if (match)
				{
					// Whole mask used: data left after a final digit or '?' means the number is
					// too long, so "123" fails against "1234".
					if ((ismid == true) && (dataPosition <= faxdata.GetUpperBound(0)))
					{
						match = false;
					}
				}

				// If everything matches okay, then do the actual transform
				if (match)
				{
					StringBuilder sb = new StringBuilder();
					if (Prepend != string.Empty)
					{
						sb.Append(Prepend);
					}

					// Positions count raw characters, non-digits included, and the cut needs at
					// least one character after it: position 0, count 1 on "18885551234" gives
					// "8885551234".
					if ((StripAtDigitCount > 0) && (StripAtDigitCount + StripAtPosition < faxData.Length))
					{
						sb.Append(faxData.Substring(0, StripAtPosition));
						sb.Append(faxData.Substring(StripAtPosition + StripAtDigitCount));
					}
					else
					{
						sb.Append(faxData);
					}

					// Trimming applies to the built string, Prepend included, and is skipped when
					// the count reaches faxData's length.
					if ((StripTrailingCount > 0) && (StripTrailingCount < faxData.Length))
					{
						string workingStr = sb.ToString().Substring(0, sb.Length - StripTrailingCount);
						sb = new StringBuilder(workingStr);
					}

					if (Append != string.Empty)
					{
						sb.Append(Append);
					}

					m_evaluatedResult = sb.ToString();
				}
			}
			catch (Exception ex)
			{
				Logger.Error(MethodBase.GetCurrentMethod(), "Error processing rule id {0} - {1}", RuleId, ex.Message);
				match = false;
			}
			return match;
		}


		/// <summary>
		/// Scores 3 per digit and 2 per '?', ignoring everything else: "1888???????" gives 4 x 3 +
		/// 7 x 2 = 26.
		/// </summary>
		public int CalculateRuleWeight()
		{
			int weight = 0;
			char[] charArray = Mask.ToCharArray();
			int digitPosition;
			foreach (char c in charArray)
			{
				digitPosition = 0;
				if (int.TryParse(c.ToString(), out digitPosition))
				{
					weight = weight + 3;
				}
				else
				{
					if (c == '?')
					{
						weight = weight + 2;
					}
				}
			}

			return weight;
		}

		#endregion Methods

	}
}
