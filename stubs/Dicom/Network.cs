// Stand-in for fo-dicom 4 (namespace Dicom.Network), which no registry serves: own code after PS3.7
// (DIMSE) and PS3.8 (upper layer), with only the members that Fendavia calls.
using Dicom.IO;
using Dicom.Log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dicom.Network
{
    public enum DicomPriority
    {
        Medium
    }

    public enum DicomRejectResult
    {
        Permanent = 1
    }

    public enum DicomRejectSource
    {
        ServiceUser = 1
    }

    public enum DicomRejectReason
    {
        CalledAENotRecognized = 7
    }

    public enum DicomAbortSource
    {
    }

    public enum DicomAbortReason
    {
    }

    public sealed record DicomStatus
    {
        internal readonly ushort Code;

        internal DicomStatus(ushort code)
        {
            Code = code;
        }

        public static readonly DicomStatus Success = new DicomStatus(0), ProcessingFailure = new DicomStatus(0x0110);
    }

    public abstract class DicomRequest
    {
        internal readonly DicomDataset Command;
        internal byte[] Data;
        internal DicomTransferSyntax Syntax = DicomTransferSyntax.ImplicitVRLittleEndian;

        internal DicomRequest(DicomDataset command)
        {
            Command = command;
        }

        internal DicomRequest(ushort field, string sopClass)
        {
            Command = new DicomDataset().Add(0x00000002, DicomIO.Uid(sopClass)).Add(0x00000100, field).Add(0x00000700, (ushort)0).Add(0x00000800, (ushort)0);
        }

        internal string SOPClass
        {
            get { return Command.Text(0x00000002); }
        }

        internal virtual bool Respond(DicomDataset command, DicomDataset data)
        {
            return true;
        }
    }

    public class DicomResponse
    {
        internal readonly DicomRequest Request;

        public DicomStatus Status { get; }

        internal DicomResponse(DicomRequest request, DicomStatus status)
        {
            Request = request;
            Status = status;
        }

        internal static DicomStatus StatusOf(DicomDataset command)
        {
            return new DicomStatus(command.Number(0x00000900));
        }
    }

    public class DicomCEchoRequest : DicomRequest
    {
        internal DicomCEchoRequest(DicomDataset command) : base(command)
        {
        }
    }

    public class DicomCEchoResponse : DicomResponse
    {
        public DicomCEchoResponse(DicomCEchoRequest request, DicomStatus status) : base(request, status)
        {
        }
    }

    public class DicomCStoreRequest : DicomRequest
    {
        public Action<DicomCStoreRequest, DicomCStoreResponse> OnResponseReceived;

        public DicomFile File { get; }

        public DicomDataset Dataset
        {
            get { return File.Dataset; }
        }

        public DicomUID SOPInstanceUID
        {
            get { return new DicomUID(File.SOPInstance); }
        }

        public DicomCStoreRequest(string fileName, DicomPriority priority) : this(DicomFile.Open(fileName))
        {
        }

        private DicomCStoreRequest(DicomFile file) : base(1, file.SOPClass)
        {
            File = file;
            Command.Add(0x00001000, DicomIO.Uid(file.SOPInstance));
            Data = file.Dataset.Raw;
            Syntax = file.Dataset.Syntax;
        }

        internal DicomCStoreRequest(DicomDataset command, DicomDataset dataset) : base(command)
        {
            File = new DicomFile(SOPClass, command.Text(0x00001000), dataset);
        }

        internal override bool Respond(DicomDataset command, DicomDataset data)
        {
            OnResponseReceived?.Invoke(this, new DicomCStoreResponse(this, DicomResponse.StatusOf(command)));
            return true;
        }
    }

    public class DicomCStoreResponse : DicomResponse
    {
        public DicomCStoreResponse(DicomCStoreRequest request, DicomStatus status) : base(request, status)
        {
        }
    }

    public class DicomCFindRequest : DicomRequest
    {
        public Action<DicomCFindRequest, DicomCFindResponse> OnResponseReceived;

        private DicomCFindRequest(DicomDataset query) : base(0x20, "1.2.840.10008.5.1.4.31")
        {
            Data = DicomIO.Write(query);
        }

        public static DicomCFindRequest CreateWorklistQuery(string patientId = null, string patientName = null, string stationAE = null,
            string stationName = null, string modality = null, DicomDateRange scheduledDateTime = null)
        {
            var step = new DicomDataset().Add(DicomTag.Modality, modality).Add(DicomTag.ScheduledStationAETitle, stationAE)
                .Add(DicomTag.ScheduledProcedureStepStartDate, scheduledDateTime?.Value).Add(DicomTag.ScheduledProcedureStepStartTime, null)
                .Add(DicomTag.ScheduledProcedureStepDescription, null).Add(DicomTag.ScheduledProcedureStepID, null)
                .Add(DicomTag.ScheduledStationName, stationName);
            var query = new DicomDataset().Add(DicomTag.AccessionNumber, null).Add(DicomTag.StudyDescription, null)
                .Add(DicomTag.PatientName, patientName).Add(DicomTag.PatientID, patientId).Add(DicomTag.PatientBirthDate, null)
                .Add(DicomTag.PatientSex, null).Add(DicomTag.OtherPatientIDsSequence, new DicomSequence())
                .Add(DicomTag.BodyPartExamined, null).Add(DicomTag.StudyInstanceUID, null).Add(DicomTag.RequestedProcedureDescription, null)
                .Add(DicomTag.ScheduledProcedureStepSequence, new DicomSequence(step)).Add(DicomTag.RequestedProcedureID, null);
            return new DicomCFindRequest(query);
        }

        internal override bool Respond(DicomDataset command, DicomDataset data)
        {
            var status = DicomResponse.StatusOf(command);
            OnResponseReceived?.Invoke(this, new DicomCFindResponse(this, status, data));
            return status.Code < 0xFF00;
        }
    }

    public class DicomCFindResponse : DicomResponse
    {
        public DicomDataset Dataset { get; }

        internal DicomCFindResponse(DicomCFindRequest request, DicomStatus status, DicomDataset dataset) : base(request, status)
        {
            Dataset = dataset;
        }
    }

    public class DicomPresentationContext
    {
        internal byte ID;
        internal readonly List<string> Proposed = new List<string>();
        internal DicomTransferSyntax Accepted;

        public DicomUID AbstractSyntax { get; internal set; }

        public void AcceptTransferSyntaxes(params DicomTransferSyntax[] transferSyntaxes)
        {
            Accepted = transferSyntaxes.FirstOrDefault(t => Proposed.Contains(t.UID));
        }
    }

    public class DicomAssociation
    {
        internal string CallingAE;
        internal int MaxPdu;

        public string CalledAE { get; internal set; }

        public List<DicomPresentationContext> PresentationContexts { get; } = new List<DicomPresentationContext>();
    }

    public interface INetworkStream
    {
        Stream AsStream();
    }

    public interface IDicomServer : IDisposable
    {
        void Stop();
    }

    public interface IDicomServiceProvider
    {
        Task OnReceiveAssociationRequestAsync(DicomAssociation association);

        Task OnReceiveAssociationReleaseRequestAsync();

        void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason);

        void OnConnectionClosed(Exception exception);
    }

    public interface IDicomCStoreProvider
    {
        DicomCStoreResponse OnCStoreRequest(DicomCStoreRequest request);

        void OnCStoreRequestException(string tempFileName, Exception e);
    }

    public interface IDicomCEchoProvider
    {
        DicomCEchoResponse OnCEchoRequest(DicomCEchoRequest request);
    }

    internal class Link : INetworkStream
    {
        private readonly Stream stream;
        internal int MaxPdu;

        internal Link(Stream stream)
        {
            this.stream = stream;
        }

        public Stream AsStream()
        {
            return stream;
        }

        internal byte[] Read(out int type)
        {
            var header = new byte[6];
            stream.ReadExactly(header);
            type = header[0];
            var body = new byte[BE(header, 2, 4)];
            stream.ReadExactly(body);
            return body;
        }

        internal void Write(int type, byte[] body)
        {
            stream.Write([(byte)type, 0, .. Number(body.Length, 4), .. body]);
        }

        internal int Receive(out DicomDataset command, out byte[] data, out byte context, out byte[] pdu)
        {
            command = null;
            context = 0;
            var commandBytes = new MemoryStream();
            var dataBytes = new MemoryStream();
            while (true)
            {
                pdu = Read(out var type);
                if (type != 4)
                {
                    data = null;
                    return type;
                }
                for (int p = 0; p < pdu.Length; p += 4 + BE(pdu, p, 4))
                {
                    context = pdu[p + 4];
                    var control = pdu[p + 5];
                    ((control & 1) == 1 ? commandBytes : dataBytes).Write(pdu, p + 6, BE(pdu, p, 4) - 2);
                    if (control == 3)
                        command = DicomIO.Parse(commandBytes.ToArray(), DicomTransferSyntax.ImplicitVRLittleEndian, Encoding.ASCII);
                    if (control == 2 || control == 3 && command.Number(0x00000800) == 0x0101)
                    {
                        data = control == 2 ? dataBytes.ToArray() : null;
                        return 4;
                    }
                }
            }
        }

        internal void Send(byte context, DicomDataset command, byte[] data)
        {
            var c = DicomIO.Write(command.Add(0x00000000, BitConverter.GetBytes(0)));
            Fragments(context, 1, DicomIO.Write(command.Add(0x00000000, BitConverter.GetBytes(c.Length - 12))));
            if (data != null)
                Fragments(context, 0, data);
        }

        private void Fragments(byte context, int control, byte[] b)
        {
            var max = (MaxPdu == 0 ? 1 << 20 : MaxPdu) - 6;
            for (int p = 0; p == 0 || p < b.Length; p += max)
            {
                var n = Math.Min(max, b.Length - p);
                Write(4, [.. Number(n + 2, 4), context, (byte)(control | (p + n >= b.Length ? 2 : 0)), .. b.AsSpan(p, n)]);
            }
        }

        internal static byte[] Associate(DicomAssociation a, bool accept)
        {
            var o = new List<byte> { 0, 1, 0, 0 };
            o.AddRange(Encoding.ASCII.GetBytes(a.CalledAE.PadRight(16)[..16] + a.CallingAE.PadRight(16)[..16]));
            o.AddRange(new byte[32]);
            Item(o, 0x10, Encoding.ASCII.GetBytes("1.2.840.10008.3.1.1.1"));
            foreach (var pc in a.PresentationContexts)
            {
                var c = new List<byte> { pc.ID, 0, (byte)(accept && pc.Accepted == null ? 4 : 0), 0 };
                if (!accept)
                    Item(c, 0x30, Encoding.ASCII.GetBytes(pc.AbstractSyntax.UID));
                foreach (var ts in accept ? new List<string> { pc.Accepted?.UID ?? pc.Proposed[0] } : pc.Proposed)
                    Item(c, 0x40, Encoding.ASCII.GetBytes(ts));
                Item(o, accept ? 0x21 : 0x20, c.ToArray());
            }
            var user = new List<byte>();
            Item(user, 0x51, Number(1 << 16, 4));
            Item(user, 0x52, Encoding.ASCII.GetBytes(DicomIO.ImplementationUID));
            Item(o, 0x50, user.ToArray());
            return o.ToArray();
        }

        internal static DicomAssociation ParseAssociate(byte[] b)
        {
            var a = new DicomAssociation { CalledAE = Encoding.ASCII.GetString(b, 4, 16).Trim(), CallingAE = Encoding.ASCII.GetString(b, 20, 16).Trim() };
            for (int p = 68; p + 4 <= b.Length; p += 4 + BE(b, p + 2, 2))
            {
                var end = p + 4 + BE(b, p + 2, 2);
                if (b[p] == 0x20 || b[p] == 0x21)
                {
                    var pc = new DicomPresentationContext { ID = b[p + 4] };
                    for (int q = p + 8; q < end; q += 4 + BE(b, q + 2, 2))
                    {
                        var uid = Encoding.ASCII.GetString(b, q + 4, BE(b, q + 2, 2)).TrimEnd('\0');
                        if (b[q] == 0x30)
                            pc.AbstractSyntax = new DicomUID(uid);
                        else
                            pc.Proposed.Add(uid);
                    }
                    if (b[p] == 0x21 && b[p + 6] == 0)
                        pc.Accepted = new DicomTransferSyntax(pc.Proposed[0]);
                    a.PresentationContexts.Add(pc);
                }
                for (int q = p + 4; b[p] == 0x50 && q < end; q += 4 + BE(b, q + 2, 2))
                    if (b[q] == 0x51)
                        a.MaxPdu = BE(b, q + 4, 4);
            }
            return a;
        }

        private static void Item(List<byte> o, int type, byte[] value)
        {
            o.AddRange([(byte)type, 0, .. Number(value.Length, 2), .. value]);
        }

        private static byte[] Number(int value, int size)
        {
            return Enumerable.Range(0, size).Select(i => (byte)(value >> (8 * (size - 1 - i)))).ToArray();
        }

        private static int BE(byte[] b, int pos, int size)
        {
            return b.Skip(pos).Take(size).Aggregate(0, (v, x) => v << 8 | x);
        }
    }

    public class DicomClient
    {
        private readonly List<DicomRequest> requests = new List<DicomRequest>();

        public void AddRequest(DicomRequest request)
        {
            requests.Add(request);
        }

        /// <summary>
        /// The useTls argument is ignored and the connection is always plain TCP, unlike fo-dicom,
        /// which uses TLS when it is true.
        /// </summary>
        public Task SendAsync(string host, int port, bool useTls, string callingAe, string calledAe, int millisecondsTimeout)
        {
            return Task.Run(() =>
            {
                using (var tcp = new TcpClient(host, port) { ReceiveTimeout = millisecondsTimeout })
                {
                    var link = new Link(tcp.GetStream());
                    var rq = new DicomAssociation { CalledAE = calledAe, CallingAE = callingAe };
                    var contexts = new Dictionary<DicomRequest, DicomPresentationContext>();
                    foreach (var r in requests)
                    {
                        contexts[r] = rq.PresentationContexts.FirstOrDefault(p => p.AbstractSyntax.UID == r.SOPClass && p.Proposed[0] == r.Syntax.UID);
                        if (contexts[r] == null)
                            rq.PresentationContexts.Add(contexts[r] = new DicomPresentationContext { ID = (byte)(2 * rq.PresentationContexts.Count + 1), AbstractSyntax = new DicomUID(r.SOPClass), Proposed = { r.Syntax.UID } });
                    }
                    link.Write(1, Link.Associate(rq, false));
                    var ac = Link.ParseAssociate(link.Read(out var type));
                    // A rejection surfaces as IOException in this stub, whereas fo-dicom throws
                    // DicomAssociationRejectedException.
                    if (type != 2)
                        throw new IOException("Association rejected by " + calledAe);
                    link.MaxPdu = ac.MaxPdu;
                    ushort id = 0;
                    foreach (var r in requests)
                    {
                        var syntax = ac.PresentationContexts.FirstOrDefault(p => p.ID == contexts[r].ID)?.Accepted;
                        if (syntax == null)
                            continue;
                        link.Send(contexts[r].ID, r.Command.Add(0x00000110, ++id), r.Data);
                        DicomDataset command;
                        byte[] data;
                        do
                        {
                            if (link.Receive(out command, out data, out _, out _) != 4)
                                throw new IOException("Association aborted by " + calledAe);
                        }
                        while (!r.Respond(command, data == null ? null : DicomIO.Parse(data, syntax, Encoding.Latin1)));
                    }
                    link.Write(5, new byte[4]);
                    link.Read(out type);
                    requests.Clear();
                }
            });
        }

        public void Release(int millisecondsTimeout)
        {
        }
    }

    public abstract class DicomService
    {
        private readonly Link link;
        private readonly Encoding encoding;
        private DicomAssociation association;
        private bool done;

        /// <summary>
        /// The log argument is ignored here, whereas fo-dicom writes service events to it.
        /// </summary>
        protected DicomService(INetworkStream stream, Encoding fallbackEncoding, Logger log)
        {
            link = new Link(stream.AsStream());
            encoding = fallbackEncoding;
        }

        protected Task SendAssociationAcceptAsync(DicomAssociation association)
        {
            link.MaxPdu = association.MaxPdu;
            link.Write(2, Link.Associate(association, true));
            return Task.CompletedTask;
        }

        protected Task SendAssociationRejectAsync(DicomRejectResult result, DicomRejectSource source, DicomRejectReason reason)
        {
            link.Write(3, [0, (byte)result, (byte)source, (byte)reason]);
            done = true;
            return Task.CompletedTask;
        }

        protected Task SendAssociationReleaseResponseAsync()
        {
            link.Write(6, new byte[4]);
            done = true;
            return Task.CompletedTask;
        }

        internal void Run()
        {
            var provider = (IDicomServiceProvider)this;
            Exception error = null;
            try
            {
                while (!done)
                {
                    var type = link.Receive(out var command, out var data, out var context, out var pdu);
                    if (type == 1)
                        provider.OnReceiveAssociationRequestAsync(association = Link.ParseAssociate(pdu)).Wait();
                    else if (type == 5)
                        provider.OnReceiveAssociationReleaseRequestAsync().Wait();
                    else if (type == 7)
                    {
                        provider.OnReceiveAbort((DicomAbortSource)pdu[2], (DicomAbortReason)pdu[3]);
                        break;
                    }
                    else if (type == 4)
                    {
                        var response = Handle(command, data, association.PresentationContexts.First(p => p.ID == context).Accepted);
                        var reply = new DicomDataset().Add(0x00000100, (ushort)(command.Number(0x00000100) | 0x8000))
                            .Add(0x00000120, command.Items[0x00000110]).Add(0x00000800, (ushort)0x0101).Add(0x00000900, response.Status.Code);
                        foreach (var tag in new uint[] { 0x00000002, 0x00001000 }.Where(command.Items.ContainsKey))
                            reply.Add(tag, command.Items[tag]);
                        link.Send(context, reply, null);
                    }
                }
            }
            catch (Exception e)
            {
                error = e;
            }
            link.AsStream().Close();
            provider.OnConnectionClosed(error);
        }

        /// <summary>
        /// Treats every command other than C-ECHO as C-STORE, whereas fo-dicom dispatches each
        /// DIMSE command to its own provider interface.
        /// </summary>
        private DicomResponse Handle(DicomDataset command, byte[] data, DicomTransferSyntax syntax)
        {
            if (command.Number(0x00000100) == 0x0030)
                return ((IDicomCEchoProvider)this).OnCEchoRequest(new DicomCEchoRequest(command));
            var request = new DicomCStoreRequest(command, DicomIO.Parse(data, syntax, encoding));
            try
            {
                return ((IDicomCStoreProvider)this).OnCStoreRequest(request);
            }
            catch (Exception e)
            {
                ((IDicomCStoreProvider)this).OnCStoreRequestException(null, e);
                return new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
            }
        }
    }

    public static class DicomServer
    {
        public static IDicomServer Create<T>(int port) where T : DicomService
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var stream = new Link(listener.AcceptTcpClient().GetStream());
                        new Thread(() => ((T)Activator.CreateInstance(typeof(T), stream, Encoding.Latin1, null)).Run()) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            return new Server(listener);
        }

        private class Server : IDicomServer
        {
            private readonly TcpListener listener;

            internal Server(TcpListener listener)
            {
                this.listener = listener;
            }

            public void Stop()
            {
                listener.Stop();
            }

            public void Dispose()
            {
                listener.Stop();
            }
        }
    }
}
