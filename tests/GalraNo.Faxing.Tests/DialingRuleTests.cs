/*
 * Tests of fax dialling rules: that rules saved through FaxDialingRuleDB load back into
 * ServerParams and the heaviest matching one rewrites a job's number, how masks match, and how a
 * matching rule strips, prepends and appends digits. Each test first calls TestEnv.Initialize. The
 * database test deletes every saved rule in its finally block, so its rules do not carry over into
 * later tests.
 */
using System.Data;
using GalraNo.Faxing.FaxInterface;
using Xunit;

namespace GalraNo.Faxing.Tests
{
	public class DialingRuleTests
	{
		public DialingRuleTests()
		{
			TestEnv.Initialize();
		}

		/// <summary>
		/// Builds a rule in memory only, with empty prepend and append text and zero strip counts
		/// unless given.
		/// </summary>
		private static FaxDialingRule Rule(int id, string mask, string prepend = "", string append = "", int stripAt = 0, int stripCount = 0, int stripTrailing = 0)
		{
			return new FaxDialingRule { RuleId = id, Mask = mask, Prepend = prepend, Append = append,
				StripAtPosition = stripAt, StripAtDigitCount = stripCount, StripTrailingCount = stripTrailing };
		}

		[Fact]
		public void SavedRulesAreLoadedAndTheHeaviestIsDialled()
		{
			try
			{
				// Rule 3 would match 5551234567 exactly. It is deleted before the reload, so the
				// assertions show that deletion is saved and that only rules 1 and 2 remain.
				FaxDialingRuleDB.Instance.UpdateAndSave(Rule(1, "555???????", prepend: "9"));
				FaxDialingRuleDB.Instance.UpdateAndSave(Rule(2, "555123????", prepend: "8", stripAt: 0, stripCount: 3));
				FaxDialingRuleDB.Instance.UpdateAndSave(Rule(3, "5551234567", prepend: "7"));
				FaxDialingRuleDB.Instance.DeleteRecordAndSave("3");
				FaxDialingRuleDB.Instance.LoadData();
				ServerParams.LoadDialingRules();

				Assert.Equal(2, ServerParams.FaxDialingRules.Count);
				// 5551234567 fits both rule 1 and rule 2, and rule 2 is expected to win: stripping
				// 3 digits at position 0 leaves 1234567, and prepending 8 gives 81234567.
				Assert.Equal(2, ServerParams.EvaluateDialingRule("5551234567"));
				Assert.Equal("81234567", ServerParams.RuleEvaluatedNumber);
				// The job carries the number with punctuation, and SentItem is expected to dial
				// the same result as for the bare digits.
				Assert.Equal("81234567", new SentItem(Faxes.Job("tif", "(555) 123-4567")).FaxNo);
				// Only rule 1 fits 5559876543, so 9 is put in front and nothing is stripped.
				Assert.Equal("95559876543", new SentItem(Faxes.Job("tif", "555-987-6543")).FaxNo);
				Assert.Equal(-1, ServerParams.EvaluateDialingRule("4441234567"));
			}
			finally
			{
				// Removes every saved rule, including any that a failed assertion left behind, and
				// then reloads the now empty set.
				foreach (DataRow row in FaxDialingRuleDB.Instance.GetAllRows())
				{
					FaxDialingRuleDB.Instance.DeleteRecordAndSave(row["RuleId"].ToString());
				}
				ServerParams.LoadDialingRules();
			}
		}

		[Fact]
		public void MaskMatchesDigitsWildcardsOptionalAndTrailingAny()
		{
			// As these cases expect, each ? stands for exactly one digit, so length counts. A
			// leading ~ allows one extra leading digit but not two, and a trailing + accepts any
			// rest after 011.
			Assert.True(Rule(1, "5551234567").Evaluate("555-123-4567"));
			Assert.False(Rule(1, "5551234567").Evaluate("5551234568"));
			Assert.True(Rule(1, "555???????").Evaluate("5559999999"));
			Assert.False(Rule(1, "555???????").Evaluate("555999999"));
			Assert.False(Rule(1, "555??????").Evaluate("5559999999"));
			Assert.True(Rule(1, "~5551234567").Evaluate("5551234567"));
			Assert.True(Rule(1, "~5551234567").Evaluate("15551234567"));
			Assert.False(Rule(1, "~5551234567").Evaluate("125551234567"));
			Assert.True(Rule(1, "011+").Evaluate("011442071234567"));
			Assert.False(Rule(1, "011+").Evaluate("0122071234567"));
			Assert.Equal(23, Rule(1, "555???????").RuleWeight);
		}

		[Fact]
		public void MatchingRuleStripsPrependsAndAppends()
		{
			// 15551234567 fits the 11-digit mask. Stripping 1 digit at 0 gives 5551234567,
			// dropping 2 trailing digits gives 55512345, and then 9 before and # after give
			// 955512345#.
			FaxDialingRule rule = Rule(1, "1??????????", prepend: "9", append: "#", stripAt: 0, stripCount: 1, stripTrailing: 2);
			Assert.True(rule.Evaluate("15551234567"));
			Assert.Equal("955512345#", rule.EvaluatedResult);

			FaxDialingRule noMatch = Rule(2, "2??????????", prepend: "9");
			Assert.False(noMatch.Evaluate("15551234567"));
			// A rule that does not match leaves EvaluatedResult as the number it was given.
			Assert.Equal("15551234567", noMatch.EvaluatedResult);
		}
	}
}
