/*
 * Checks that a License built from an issued, validated key is written and loaded back, and that
 * its evaluation status follows the key's licence period.
 */
using System;
using System.IO;
using Xunit;

namespace LicenseLibrary.Tests
{
	public class LicenseTests
	{
		[Fact]
		public void WrittenLicenseLoadsBack()
		{
			// A new GUID folder under the temp path gives this test its own AssemblyLocation, so
			// Load is expected to find no stored license there at first.
			License.AssemblyLocation = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "App.exe");
			Assert.Null(License.Load());

			License license = new License(IssuedKeys.Validate(IssuedKeys.IssueKeyText("MyApp", "Jane Doe", 30, 7)));
			license.RegisterLicenseAccess();
			license.Write();
			License loaded = License.Load();

			Assert.Equal("Jane Doe", loaded.Key.UserName);
			Assert.Equal("MyApp", loaded.Key.ProductIdentifier);
			Assert.Equal(30, loaded.Key.LicensePeriod);
			Assert.False(loaded.EvaluationPeriodHasExpired);
		}

		[Fact]
		public void EvaluationStatusFollowsTheLicensePeriod()
		{
			License trial = new License(IssuedKeys.Validate(IssuedKeys.IssueKeyText("MyApp", "Jane Doe", 30, 7)));
			trial.RegisterLicenseAccess();
			Assert.True(trial.IsEvaluationVersion);
			Assert.False(trial.EvaluationPeriodHasExpired);
			// A 30-day period registered in this run is expected to leave 29 days.
			Assert.Equal(29, trial.DaysRemaining);

			Assert.False(new License(IssuedKeys.Validate(IssuedKeys.IssueKeyText("MyApp", "Jane Doe", 0, 7))).IsEvaluationVersion);

			// Without a key, the license counts as an evaluation that has already expired.
			License noKey = new License(null);
			Assert.True(noKey.IsEvaluationVersion);
			Assert.True(noKey.EvaluationPeriodHasExpired);
		}
	}
}
