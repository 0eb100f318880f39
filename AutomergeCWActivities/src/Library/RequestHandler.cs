/*
 * Decides whether a merge configuration record may start a template request, and if so starts it
 * over HTTP. AMRequestTrigger first loads the record's last trigger time and refuses when more
 * than one workflow job on the record is still open. It then runs the caller's FetchXML with that
 * time substituted and counts the rows. Only when the count reaches the threshold is the external
 * service called, and only a successful call stamps the record with the current UTC time, which
 * bounds the next count.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using static AutomergeCWActivities.Library.RequestHandler;

namespace AutomergeCWActivities.Library
{
    public class RequestHandler
    {
        public IOrganizationService service;

        public RequestHandler(IOrganizationService orgService)
        {
            service = orgService;
        }

        #region Triggering Request Methods

        public AMRequestTriggerResponseModel AMRequestTrigger(Guid recordId, string uniqueName, string templateRequestId, string fetchXML, int triggerThresholdNumber, string apiURL)
        {
            AMRequestTriggerResponseModel responseModel = new AMRequestTriggerResponseModel();
            // Retrieve runs before the busy check, so a missing configuration record throws here;
            // an empty trigger date comes back from GetAttributeValue as DateTime.MinValue.
            Entity amConfiguration = service.Retrieve("bririrel_automergefieldlist", recordId, new ColumnSet("bririrel_lastrequesttriggerdate"));
            if (IsAnySessionOnActive(recordId))
            {
                return new AMRequestTriggerResponseModel() { ErrorMessage = "There is another workflow job running on this record.", Result = false };
            }
            if (IsAvaiabletoCallApi(fetchXML, triggerThresholdNumber, amConfiguration.GetAttributeValue<DateTime>("bririrel_lastrequesttriggerdate")))
            {
                responseModel = ExecuteRequestTriggerApi(uniqueName, templateRequestId, apiURL);
                if (responseModel.Result)
                {
                    // Stamping only after a successful call means a rejected or failed request
                    // keeps the old date, so the same records are counted again on the next run.
                    UpdateAmConfigurationRecord(recordId);
                }
            }
            else
            {
                // Result is true so the workflow step does not throw; the message only explains
                // why no request was sent.
                responseModel = new AMRequestTriggerResponseModel() { ErrorMessage = "Record count is not enough to create request.", Result = true };
            }
            return responseModel;
        }

        private void UpdateAmConfigurationRecord(Guid recordId)
        {
            Entity amConfiguration = new Entity("bririrel_automergefieldlist", recordId);
            amConfiguration["bririrel_lastrequesttriggerdate"] = DateTime.Now.ToUniversalTime();
            service.Update(amConfiguration);
        }

        public AMRequestTriggerResponseModel ExecuteRequestTriggerApi(string uniqueName, string templateRequestId, string apiURL)
        {
            AMRequestTriggerRequestModel requestModel = new AMRequestTriggerRequestModel();
            requestModel.OrganizationName = uniqueName;
            // new Guid throws FormatException when the template request id is not a GUID string,
            // before any HTTP call is made.
            requestModel.RequestId = new Guid(templateRequestId);
            // The model has no data contract attributes, so its public properties are written
            // under their own names, giving a JSON body with OrganizationName and RequestId keys.
            var serializer = new DataContractJsonSerializer(typeof(AMRequestTriggerRequestModel));
            var memoryStream = new MemoryStream();
            serializer.WriteObject(memoryStream, requestModel);
            string postData = Encoding.Default.GetString(memoryStream.ToArray());
            WebClient wc = new WebClient();
            wc.Headers[HttpRequestHeader.ContentType] = "application/json";
            // apiURL is used as given and the route is appended directly, so it must be the
            // service base address without the route.
            string uri = apiURL + "/api/Request/AMRequestTrigger?";
            // WebClient throws WebException on a non-success HTTP status, and that exception
            // reaches the workflow step.
            var responseJson = wc.UploadString(uri, "POST", postData);

            MemoryStream mStreamOut = new MemoryStream(Encoding.UTF8.GetBytes(responseJson));
            DataContractJsonSerializer serializerOut = new DataContractJsonSerializer(typeof(AMRequestTriggerResponseModel));
            // The reply is read as JSON with Result and ErrorMessage keys; absent keys keep their
            // defaults, false and null.
            return serializerOut.ReadObject(mStreamOut) as AMRequestTriggerResponseModel;
        }

        public bool IsAvaiabletoCallApi(string fetchXML, int triggerThresholdNumber, DateTime date)
        {
            fetchXML = FixTheFetchXML(fetchXML, date);
            EntityCollection ec = service.RetrieveMultiple(new FetchExpression(fetchXML));
            int recordCount = ec.Entities.Count;
            // Example: with a threshold of 5, five rows give true and four give false; a threshold
            // of zero or less is always met.
            return recordCount >= triggerThresholdNumber;
        }

        public string FixTheFetchXML(string fetchXML, DateTime date)
        {
            // Every occurrence of the literal token is replaced; FetchXML without it runs
            // unchanged, so the count is then not limited to records since the last trigger.
            if (fetchXML.Contains("@LastRequestTriggerDate"))
            {
                fetchXML = fetchXML.Replace("@LastRequestTriggerDate", GetDateString(date));
            }

            return fetchXML;
        }
        public string GetDateString(DateTime date)
        {
            DateTime defaultDate = new DateTime(1900, 1, 1);
            // A never-stamped record yields DateTime.MinValue, which is swapped for the fallback
            // so the filter still compares against a valid date.
            if (date != DateTime.MinValue)
            {
                defaultDate = date;
            }
            // The invariant culture keeps digits and separators fixed whatever the server locale;
            // seconds are dropped, so the filter works at minute precision. The stamp is UTC, and
            // the Z suffix keeps it from being read in the user's time zone.
            return defaultDate.ToString("yyyy-MM-ddTHH:mm'Z'", CultureInfo.InvariantCulture);
        }

        public bool IsAnySessionOnActive(Guid recordId)
        {
            bool result = false;
            QueryExpression qe = new QueryExpression("asyncoperation");
            qe.NoLock = true;
            qe.ColumnSet = new ColumnSet(false);
            qe.Criteria.AddCondition("messagename", ConditionOperator.Equal, "ExecuteWorkflow");
            qe.Criteria.AddCondition("regardingobjectid", ConditionOperator.Equal, recordId);
            qe.Criteria.AddCondition("primaryentitytype", ConditionOperator.Equal, "bririrel_automergefieldlist");
            FilterExpression FEQuery = new FilterExpression(LogicalOperator.Or);
            // The OR group keeps only unfinished jobs: waiting for resources, waiting, or in
            // progress; the enum values are the asyncoperation status codes.
            FEQuery.AddCondition(new ConditionExpression("statuscode", ConditionOperator.Equal, (int)WorkflowStatus.WaitingForResources));
            FEQuery.AddCondition(new ConditionExpression("statuscode", ConditionOperator.Equal, (int)WorkflowStatus.InProgress));
            FEQuery.AddCondition(new ConditionExpression("statuscode", ConditionOperator.Equal, (int)WorkflowStatus.Waiting));
            qe.Criteria.AddFilter(FEQuery);
            DataCollection<Entity> asyncList = service.RetrieveMultiple(qe).Entities;
            // One open job is tolerated; the record counts as busy only from a second matching job
            // on.
            if (asyncList.Count > 1)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Shape of the external service's JSON reply, also returned to the workflow step as the
        /// overall outcome.
        /// </summary>
        public class AMRequestTriggerResponseModel
        {
            public bool Result { get; set; }
            public string ErrorMessage { get; set; }

        }

        public class AMRequestTriggerRequestModel
        {
            public string OrganizationName { get; set; }
            public Guid RequestId { get; set; }
        }

        public enum WorkflowStatus
        {
            WaitingForResources = 0,
            InProgress = 20,
            Waiting = 10,
        }
        #endregion
    }
}
