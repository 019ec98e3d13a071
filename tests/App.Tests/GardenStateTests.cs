/*
 * Builds GardenState and GardenSettings directly from deserialized reply dictionaries, with no
 * backend, and checks the typed values they expose and the defaults they fall back to when keys
 * are missing.
 */
using System.Collections.Generic;
using App.Garden;
using ExternalTools.Common.Tools;
using Xunit;

namespace App.Tests
{
	/// <summary>The garden widget and its settings screen read the backend's garden replies through GardenState and GardenSettings.</summary>
	public class GardenStateTests
	{
		[Fact]
		public void GardenState_ReadsTheStateReply()
		{
			// The third breakdown entry is a bare number rather than an object, so only two
			// criteria are read.
			var state = new GardenState((Dictionary<string, object>)JSON.Deserialize(
				"{\"visual_state\": \"lush\", \"score_percent\": 82, \"animals\": 3, \"fountain_flow\": 4, \"breakdown\": ["
				+ "{\"criterion_key\": \"energy.time_above_threshold\", \"score\": 80}, {\"criterion_key\": \"emotions.average\", \"score\": null}, 7]}"));

			Assert.Equal("lush", state.VisualState);
			Assert.Equal(82, state.ScorePercent);
			Assert.Equal(3, state.Animals);
			Assert.Equal(4, state.FountainFlow);
			Assert.Equal(2, state.Breakdown.Count);
			Assert.Equal(80f, state.Breakdown[0].Score);
			// A score of 80 gives the ratio 0.8; a null score and a criterion absent from the
			// breakdown both give null.
			Assert.Equal(0.8f, state.GetCriterionScoreRatio("energy.time_above_threshold"));
			Assert.Null(state.GetCriterionScoreRatio("emotions.average"));
			Assert.Null(state.GetCriterionScoreRatio("tasks.completion_ratio"));
		}

		[Fact]
		public void GardenState_MissingKeysGiveANormalEmptyGarden()
		{
			// An empty reply still yields a usable state: "normal" visuals, zero scores and an
			// empty breakdown list rather than null.
			var state = new GardenState(new Dictionary<string, object>());

			Assert.Equal("normal", state.VisualState);
			Assert.Equal(0, state.ScorePercent);
			Assert.Equal(0, state.FountainFlow);
			Assert.Empty(state.Breakdown);
		}

		[Fact]
		public void GardenSettings_ReadsTheSettingsReply()
		{
			var settings = new GardenSettings((Dictionary<string, object>)JSON.Deserialize(
				"{\"enabled\": false, \"criteria_weights\": {\"emotions.average\": 60, \"tasks.completion_ratio\": 40}, \"scoring_window_days\": 14}"));

			Assert.False(settings.Enabled);
			Assert.Equal(14, settings.ScoringWindowDays);
			Assert.Equal(new Dictionary<string, int> { ["emotions.average"] = 60, ["tasks.completion_ratio"] = 40 }, settings.CriteriaWeights);
			// With no scoring_window_days key, the window defaults to 7 days.
			Assert.Equal(7, new GardenSettings(new Dictionary<string, object>()).ScoringWindowDays);
		}
	}
}
