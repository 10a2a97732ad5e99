/*
 * Sends stored image files to a remote DICOM node with C-STORE, queries a remote modality worklist
 * with C-FIND, and starts the local storage listener. SendImages queues one store request for each
 * image file that exists and is not in use. When the remote answers Success, it marks that image's
 * Status as 1 and deletes its file. All requests then go out on one association while progress is
 * reported through the callback. QueryWorklist collects every C-FIND response first, then lazily
 * maps each dataset that has a scheduled procedure step sequence to a tblWorklist, logging and
 * dropping any that fail to map.
 */
using Dicom;
using Dicom.Log;
using Dicom.Network;
using Fendavia.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Fendavia
{
    public class CommonDicom
    {
        /// <summary>
        /// The images sequence is enumerated several times: Count, ToArray, foreach, and
        /// FirstOrDefault inside each response callback. A deferred query that builds new objects
        /// on each pass would re-run each time, and the Status set in the callback would land on a
        /// fresh object the caller never sees. Pass a materialized collection.
        /// </summary>
        public static void SendImages(IEnumerable<tblImage> images, string calledAET, string remoteHost, int remotePort, Action<int, string> progressCallback, string callingAET = "CALRATRO")
        {

            // Null or empty input returns before any network work, and the progress callback is
            // not invoked.
            if (images == null || images.Count() == 0)
            {
                Logger.Debug("No Images found to sent");
                return;
            }
            Logger.Debug("Start sending images");
            Logger.Debug("image count: " + images.Count().ToString());

            var client = new DicomClient();
            Logger.Debug("after creating DicomClient");

            var count = images.Count();

            Logger.Debug("Step 1");

            int counter = 1;
            Logger.Debug("Step 2");

            int sentcounter = 0;
            Logger.Debug("Step 3");

            var imageArray = images.ToArray();
            Logger.Debug(imageArray.Length.ToString());
            for (int i = 0; i < imageArray.Length; i++)
            {
                Logger.Debug(i.ToString());
            }
            foreach (var im in images)
            {
                Logger.Debug("Sending image: " + im.SOPInstanceUID);
                // Files that are gone or held open elsewhere are skipped without logging. They get
                // no request, no Status change and no progress report.
                if (!System.IO.File.Exists(im.Location))
                {
                    continue;
                }
                if (Common.IsFileInUse(im.Location))
                continue;

                // The request is built from the file path, so the SOP Instance UID used for
                // matching below comes from the file's own dataset.
                var request = new DicomCStoreRequest(im.Location, DicomPriority.Medium);
                // One callback per request, but all of them share counter and sentcounter. Each C#
                // foreach iteration has its own im, so every callback deletes the file of its own
                // image.
                request.OnResponseReceived = (DicomCStoreRequest req, DicomCStoreResponse response) =>
                {
                    if (response.Status == DicomStatus.Success)
                    {
                        // The image is matched by SOP Instance UID, and only a Success status
                        // marks it and deletes its file. Images with any other status keep their
                        // files and their Status.
                        images.FirstOrDefault(x => x.SOPInstanceUID == req.SOPInstanceUID.UID).Status = 1;
                        System.IO.File.Delete(im.Location);
                        sentcounter++;
                    }
                    // counter counts every response whatever its status, while the text counts
                    // successes. For example, with 3 queued images, the second response gives
                    // 2*100/3 = 66 percent.
                    progressCallback?.Invoke(counter * 100 / count, string.Format("Image(s) sent {0}/{1}", sentcounter, count));
                    counter++;
                };
                client.AddRequest(request);
            }
            Logger.Debug("After foreach");

            try
            {
                // Blocks for at most ten minutes. The result of Wait is not checked, so a timeout
                // falls straight through to Release, which gets its own 10000 ms limit.
                client.SendAsync(remoteHost, remotePort, false, callingAET, calledAET, 5000).Wait(new TimeSpan(0, 10, 0));
                client.Release(10000);
            }
            catch (Exception e)
            {
                // Errors are only logged, not rethrown. Callers learn the outcome only from the
                // Status values set in the response callbacks.
                Logger.Error(e.Message);
            }
            finally
            {
                // Resets progress to 0 with an empty text after every attempt that reaches this
                // point, whether it succeeded or failed.
                progressCallback?.Invoke(0,"");
            }
        }
        
        /// <summary>
        /// An iterator method, so nothing runs, not even the network query, until the caller starts
        /// enumerating, and each new enumeration repeats the query. The query passes callingAET as
        /// the scheduled station AE and start..end as the scheduled date range. Network errors are
        /// logged and rethrown to the enumerating caller.
        /// </summary>
        public static IEnumerable<tblWorklist> QueryWorklist(string calledAET, string remoteHost, int remotePort, DateTime start, DateTime end, string callingAET = "CALRATRO")
        {
            var responses = new List<DicomDataset>();
            var cfind = DicomCFindRequest.CreateWorklistQuery(null, null, callingAET, null, "", new DicomDateRange(start, end));
            cfind.OnResponseReceived =
              (DicomCFindRequest rq, DicomCFindResponse rp) =>
              {
                      // Every response is stored, including ones without a dataset; those are
                      // dropped by the null check below.
                      responses.Add(rp.Dataset);
              };
            var client = new DicomClient();
            client.AddRequest(cfind);
            
            try
            {
                // Waits synchronously for the association to finish, so the responses list is
                // complete before mapping starts.
                client.SendAsync(remoteHost, remotePort, false, callingAET, calledAET, 5000).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                throw;
            }
            foreach (DicomDataset ds in responses)
            {
                if (ds == null)
                    continue;
                var procedureStepSq = ds.GetSequence(DicomTag.ScheduledProcedureStepSequence);
                if (procedureStepSq == null)
                    continue;
                tblWorklist wl = null;
                try
                {
                    // Only the first scheduled procedure step is used. An empty sequence makes
                    // First throw, which the catch turns into a skipped dataset.
                    var procedureStep = procedureStepSq.First();
                    // When the tag is absent, otherPatID stays null, and the Patient initializer
                    // then stores an empty OtherPatID.
                    ds.TryGetSequence(DicomTag.OtherPatientIDsSequence, out DicomSequence otherPatID);
                    // A missing name defaults to "^", which gives empty first and last names.
                    var patname = new DicomPersonName(DicomTag.PatientName, ds.GetSingleValueOrDefault(DicomTag.PatientName, "^"));
                    var datetime = procedureStep.GetDateTime(DicomTag.ScheduledProcedureStepStartDate, DicomTag.ScheduledProcedureStepStartTime);
                    var sex = ds.GetSingleValueOrDefault(DicomTag.PatientSex, "O");
                    // A missing birth date becomes DateTime.MinValue rather than an error.
                    var birthdate = ds.GetSingleValueOrDefault(DicomTag.PatientBirthDate, DateTime.MinValue);

                    wl = new tblWorklist()
                    {
                        RequestedProcedureID = ds.GetSingleValueOrDefault(DicomTag.RequestedProcedureID, ""),
                        RequestedProcedureDescr = ds.GetSingleValueOrDefault(DicomTag.RequestedProcedureDescription, ""),
                        ScheduledProcedureStepID = procedureStep.GetSingleValueOrDefault(DicomTag.ScheduledProcedureStepID, ""),
                        ScheduledProcedureStepDescr = procedureStep.GetSingleValueOrDefault(DicomTag.ScheduledProcedureStepDescription, ""),
                        AppDateTime = datetime,
                        Modality = procedureStep.GetSingleValueOrDefault(DicomTag.Modality, ""),
                        BodyPart = ds.GetSingleValueOrDefault(DicomTag.BodyPartExamined, ""),
                        Study = new tblStudy()
                        {
                            AccessionNumber = ds.GetSingleValueOrDefault(DicomTag.AccessionNumber, ""),
                            Anamnesis = ds.GetSingleValueOrDefault(DicomTag.StudyDescription, "")
                        },
                        Patient = new tblPatient()
                        {
                            Birthdate = birthdate,
                            Firstname = patname.First,
                            Lastname = patname.Last,
                            PatID = ds.GetSingleValueOrDefault(DicomTag.PatientID, ""),
                            OtherPatID = otherPatID != null && otherPatID.Items.Count > 0 ? otherPatID.Items[0].GetString(DicomTag.PatientID) : "",
                            Sex = sex
                        }
                    };
                }
                catch (Exception e)
                {
                    // A dataset that fails to map leaves wl null, so it is dropped without ending
                    // the enumeration.
                    Logger.Error(e.Message);
                }
                if (wl != null)
                    yield return wl;
            }
        }

        /// <summary>
        /// Delegates to DicomStoreSCP.Start, which replaces any listener already running.
        /// </summary>
        public static void StartStoreSCP()
        {
            DicomStoreSCP.Start();
        }
    }
}
