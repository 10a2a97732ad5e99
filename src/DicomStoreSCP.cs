/*
 * Runs a DICOM listener on Config.StoreSCPPort that accepts associations addressed to
 * Config.MyAET. It answers C-ECHO and writes each received C-STORE object into Common.DCMFolder,
 * named by its SOP Instance UID. Start creates the server on the first call and on later calls
 * stops, disposes and recreates it. MyAET is checked on each association, while the port is read
 * only when the server is created, so a port change needs another Start.
 */
using Dicom;
using Dicom.Network;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Fendavia
{
    internal class DicomStoreSCP
    {
        /// <summary>
        /// The only shared state; it holds the single running listener.
        /// </summary>
        private static IDicomServer server = null;

        public static void Start()
        {
            if (server == null)
            {
                // The server builds a fresh CStoreSCP for each incoming connection.
                server = DicomServer.Create<CStoreSCP>(Config.StoreSCPPort);
            }
            else
            {
                // The old server is stopped and disposed before the new one is created, freeing
                // the port so the new listener can bind.
                server.Stop();
                server.Dispose();
                server = DicomServer.Create<CStoreSCP>(Config.StoreSCPPort);
            }
        }

        private class CStoreSCP : DicomService, IDicomServiceProvider, IDicomCStoreProvider, IDicomCEchoProvider
        {
            /// <summary>
            /// Offered for Verification contexts only.
            /// </summary>
            private static readonly DicomTransferSyntax[] AcceptedTransferSyntaxes = new DicomTransferSyntax[]
                            {
                DicomTransferSyntax.ExplicitVRLittleEndian,
                DicomTransferSyntax.ExplicitVRBigEndian,
                DicomTransferSyntax.ImplicitVRLittleEndian
                            };

            /// <summary>
            /// Offered for any context whose abstract syntax is a storage SOP class.
            /// </summary>
            private static readonly DicomTransferSyntax[] AcceptedImageTransferSyntaxes = new DicomTransferSyntax[]
                            {
                                // Lossless
                                DicomTransferSyntax.JPEGLSLossless,
                                DicomTransferSyntax.JPEG2000Lossless,
                                DicomTransferSyntax.JPEGProcess14SV1,
                                DicomTransferSyntax.JPEGProcess14,
                                DicomTransferSyntax.RLELossless,

                                // Lossy
                                DicomTransferSyntax.JPEGLSNearLossless,
                                DicomTransferSyntax.JPEG2000Lossy,
                                DicomTransferSyntax.JPEGProcess1,
                                DicomTransferSyntax.JPEGProcess2_4,

                                // Uncompressed
                                DicomTransferSyntax.ExplicitVRLittleEndian,
                                DicomTransferSyntax.ExplicitVRBigEndian,
                                DicomTransferSyntax.ImplicitVRLittleEndian
                            };

            public CStoreSCP(INetworkStream stream, Encoding fallbackEncoding, Dicom.Log.Logger log)
                : base(stream, fallbackEncoding, log)
            { }

            public Task OnReceiveAssociationRequestAsync(DicomAssociation association)
            {
                // Exact, case-sensitive comparison. Any other called AE gets a permanent
                // rejection.
                if (association.CalledAE != Config.MyAET)
                {
                    return SendAssociationRejectAsync(
                        DicomRejectResult.Permanent,
                        DicomRejectSource.ServiceUser,
                        DicomRejectReason.CalledAENotRecognized);
                }

                // Contexts that are neither Verification nor storage get no accepted transfer
                // syntax.
                foreach (var pc in association.PresentationContexts)
                {
                    if (pc.AbstractSyntax == DicomUID.Verification)
                        pc.AcceptTransferSyntaxes(AcceptedTransferSyntaxes);
                    else if (pc.AbstractSyntax.StorageCategory != DicomStorageCategory.None)
                        pc.AcceptTransferSyntaxes(AcceptedImageTransferSyntaxes);
                }

                return SendAssociationAcceptAsync(association);
            }

            public Task OnReceiveAssociationReleaseRequestAsync()
            {
                return SendAssociationReleaseResponseAsync();
            }

            public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason)
            { }

            public void OnConnectionClosed(Exception exception)
            { }

            /// <summary>
            /// The file name is the SOP Instance UID plus an extension chosen by modality. For
            /// example, UID 1.2.3 with modality SR is saved as DCMFolder/1.2.3.sr.
            /// </summary>
            public DicomCStoreResponse OnCStoreRequest(DicomCStoreRequest request)
            {
                var uid = request.Dataset.GetSingleValue<string>(DicomTag.StudyInstanceUID);
                var imgUID = request.SOPInstanceUID.UID;
                var modality = request.Dataset.GetSingleValue<string>(DicomTag.Modality);

                var folder = Path.GetFullPath(Common.DCMFolder);
                var path = Path.GetFullPath(Path.Combine(folder, imgUID) + GetExtension(modality));

                // The resolved path must stay inside the folder. A UID containing separators or
                // ".." that resolves elsewhere gets ProcessingFailure, and nothing is written.
                var baseDir = folder.EndsWith(Path.DirectorySeparatorChar.ToString()) ? folder : folder + Path.DirectorySeparatorChar;
                if (!path.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                {
                    return new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
                }

                request.File.Save(path);

                return new DicomCStoreResponse(request, DicomStatus.Success);
            }

            /// <summary>
            /// Left empty, so a failed receive is neither logged nor retried here.
            /// </summary>
            public void OnCStoreRequestException(string tempFileName, Exception e)
            {
            }

            public DicomCEchoResponse OnCEchoRequest(DicomCEchoRequest request)
            {
                return new DicomCEchoResponse(request, DicomStatus.Success);
            }

            /// <summary>
            /// Matching is case-insensitive through ToUpper, so "pr" also gives ".pr".
            /// </summary>
            private static string GetExtension(string modality)
            {

                var m = modality.ToUpper();
                switch (m)
                {
                    case "SR":
                        return ".sr";

                    case "PR":
                        return ".pr";

                    default:
                        return ".dcm";
                }
            }

        }
    }
}
