/*
 * Turns sorter, verifier and extractor results for one address into a map of column name to text
 * and hands it to the shared ManageDatabase instance. Sorter and verifier writes go through
 * InsertOrUpdateEmail asynchronously and log any failure instead of throwing it. Extractor writes
 * go through InsertNewEmailOnly synchronously and let exceptions reach the caller.
 */
using Email_Manager_Pro.Services.GeneralFunctions;

namespace Email_Manager_Pro.Services.DatabaseFunctions
{
    internal class SaveToDatabaseHelper
    {
        /// <summary>
        /// Because the method is async void, callers cannot await the write or see its failure.
        /// Both columns always go into the map, even when provider or software is null or empty.
        /// </summary>
        public async void InsertIntoSorterData(string email, string provider, string software)
        {
            try
            {
                var columnsValues = new Dictionary<string, string>
                {
                    {"Sorter_Provider", provider},
                    {"Sorter_Software", software}
                };

                await ManageDatabase.Instance.InsertOrUpdateEmail(email, columnsValues); // Await the task
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        public async void InsertIntoVerifierData(string email, int verifierCode, string verifierValidity, string verifierServer, string verifierResponses)
        {
            try
            {
                var columnsValues = new Dictionary<string, string>();

                // Only a non-zero code and non-empty strings enter the map. For example, code 5,
                // an empty server, null responses and validity "Valid" send just Verifier_Code "5"
                // and Verifier_Validity.
                if (verifierCode != 0) { columnsValues.Add("Verifier_Code", verifierCode.ToString()); }
                if (!string.IsNullOrEmpty(verifierServer)) { columnsValues.Add("Verifier_Server", verifierServer); }
                if (!string.IsNullOrEmpty(verifierResponses)) { columnsValues.Add("Verifier_Responses", verifierResponses); }
                if (!string.IsNullOrEmpty(verifierValidity)) { columnsValues.Add("Verifier_Validity", verifierValidity); }

                await ManageDatabase.Instance.InsertOrUpdateEmail(email, columnsValues); // Await the task
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
            }
        }

        public void InsertIntoExtractorData(string email, int extractorType, string extractorUrl = null, int extractorDepth = 0)
        {
            var columnsValues = new Dictionary<string, string>
            {
                {"Extractor_Type", extractorType.ToString() }
            };

            if (!string.IsNullOrEmpty(extractorUrl)) columnsValues.Add("Extractor_Url", extractorUrl);
            // A depth of 0 counts as not given, so it is never put in the map.
            if (extractorDepth != 0) columnsValues.Add("Extractor_Depth", extractorDepth.ToString());

            ManageDatabase.Instance.InsertNewEmailOnly(email, columnsValues);
        }
    }
}
