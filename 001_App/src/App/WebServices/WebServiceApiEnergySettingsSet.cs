/*
 * Sends all six energy settings in one PATCH to /energy/settings.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
    public class WebServiceApiEnergySettingsSet : WebServiceApiEnergySettingsBase
    {
        public WebServiceApiEnergySettingsSet(
            string token,
            int maxPerDay,
            int maxPerEvent,
            int thresholdByDay,
            int thresholdByWeek,
            bool display,
            int pauseRemindersPerDay) : base(token)
        {
            // Replaces the GET set by the base constructor, which has already run.
            _requestType = RequestType.PATCH;
            
            // Every key is always sent, so a caller who changes one value must still pass the
            // others. Some parameters map to differently named keys: thresholdByDay goes to
            // threshold_per_day, and display goes to display_in_agenda.
            var energySettings = new Dictionary<string, object>
            {
                { "max_per_day", maxPerDay },
                { "max_per_event", maxPerEvent },
                { "threshold_per_day", thresholdByDay },
                { "threshold_per_week", thresholdByWeek },
                { "display_in_agenda", display },
                { "pause_reminders_per_day", pauseRemindersPerDay }
            };

            _requestPostData = JSON.Serialize(energySettings);
        }
    }
}
