/*
 * Checks shared pieces that the program's processes use to talk and to store data: AlarmDiskPipe's
 * object framing, the BELBEFENCrypt record writer and reader, the data strings of Alert,
 * ProcessInfo_t and EventLogEx_t, ParseCIMDate, and delivery of SensLogon2 events. Most tests
 * write values with one side and read them back with the other, either on a pipe named for this
 * process or in memory, then compare the fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using AlarmDiskShared;
using SensEvents;
using SENS;
using Xunit;

// The tests share pipe names, the registry, environment variables and the program's data folders.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlarmDisk.Tests
{
    public class SharedLibraryTests
    {
        [Fact]
        public void PipeCarriesOneObjectAndLeavesTheSuccessWord()
        {
            // The process ID in the name keeps this pipe apart from others on the machine.
            string name = "AlarmDiskPipeTest" + Process.GetCurrentProcess().Id;
            using (var server = new NamedPipeServerStream(name, PipeDirection.In))
            using (var client = new NamedPipeClientStream(".", name, PipeDirection.Out))
            {
                // WaitForConnection blocks, so it runs on another task while the client connects.
                Task wait = Task.Run(() => server.WaitForConnection());
                client.Connect(2000);
                wait.Wait();
                AlarmDiskPipe.Write(client, new FileSysWatchPacket(@"C:\watched", true));
                // A word written after the object shows that Read takes exactly the object's bytes
                // and leaves the next word in the pipe.
                client.Write(BitConverter.GetBytes(1), 0, 4);

                var packet = (FileSysWatchPacket)AlarmDiskPipe.Read(server);
                Assert.Equal(@"C:\watched", packet.path);
                Assert.True(packet.subdirectories);
                var word = new byte[4];
                Assert.Equal(4, server.Read(word, 0, 4));
                Assert.Equal(1, BitConverter.ToInt32(word, 0));
            }
        }

        [Fact]
        public void RecordsReadBackWithTheirStartsAndAZeroedRecordIsSkipped()
        {
            var stream = new MemoryStream();
            var starts = new List<long>();
            var writer = new BELBEFENCryptWriter(stream);
            foreach (string line in new[] { "first, record", "second", "third é" })
            {
                // Each record's start offset is taken before writing it, to compare with the start
                // that ReadLine reports.
                starts.Add(writer.BaseStream.Position);
                writer.WriteLine(line);
            }
            byte[] file = stream.ToArray();

            var reader = new BELBEFENCryptReader(new MemoryStream(file));
            long start;
            Assert.Equal("first, record", reader.ReadLine(out start));
            Assert.Equal(starts[0], start);
            Assert.Equal("second", reader.ReadLine(out start));
            Assert.Equal(starts[1], start);

            // Zeroing the byte four past the second record's start makes the reader skip that
            // record: after the first record, the next read gives the third with the third's
            // start, then null at the end.
            file[starts[1] + 4] = 0;
            reader = new BELBEFENCryptReader(new MemoryStream(file));
            reader.ReadLine(out start);
            Assert.Equal("third é", reader.ReadLine(out start));
            Assert.Equal(starts[2], start);
            Assert.Null(reader.ReadLine(out start));
        }

        [Fact]
        public void AlertsRoundTripThroughTheirDataStrings()
        {
            var device = new DeviceIDInfo("ST3500418AS", "9VM1ABCD", "CC38");
            // The '|' inside the message tests that the data string's own separator does not split
            // the text when it is read back.
            var accepted = new Alert { Message = "a | message", Type = EnumAlert.REMOVE_CHILD };
            accepted.Accept();
            var alerts = new Alert[] {
                accepted, new FsysAlert(@"C:\Users\me"), new DeviceAlert(EnumAlert.DRIVE_PCC_MISMATCH, device), new NoAlert(EnumAlert.NoAlerts)
            };
            foreach (Alert alert in alerts)
            {
                Alert back = Alert.InstanceFromDataString(alert.DataString());
                Assert.IsType(alert.GetType(), back);
                Assert.Equal(alert.Type, back.Type);
                Assert.Equal(alert.Message, back.Message);
                Assert.Equal(alert.TimeStamp, back.TimeStamp);
                Assert.Equal(alert.AcceptedDate, back.AcceptedDate);
            }
            Assert.Equal(device, ((DeviceAlert)Alert.InstanceFromDataString(alerts[2].DataString())).Device);

            // Text with no data-string form, a type number of 99, a device alert with too few
            // fields and a non-numeric field each give null instead of throwing.
            Assert.Null(Alert.InstanceFromDataString("garbage"));
            Assert.Null(Alert.InstanceFromDataString("A|99|0|0|message"));
            Assert.Null(Alert.InstanceFromDataString("D|3|0|0|model only"));
            Assert.Null(Alert.InstanceFromDataString("A|2|notanumber|0|message"));
        }

        [Fact]
        public void ProcessAndEventDataStringsRoundTrip()
        {
            var process = new ProcessInfo_t {
                ProcessID = 42, ParentProcessID = 4, HandleCount = 120, SessionID = 1, Name = "svc.exe",
                CommandLine = "svc.exe -k", ExePath = @"C:\svc.exe", User = "me", Domain = "HOME",
                CreationDate = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Local)
            };
            var back = new ProcessInfo_t();
            // PType comes back as BaselineOnly even though the original never set it.
            Assert.True(back.FromDataString(process.ToDataString()));
            Assert.True(back.Compare(process));
            Assert.Equal(42, back.ProcessID);
            Assert.Equal(4, back.ParentProcessID);
            Assert.Equal(process.CreationDate, back.CreationDate);
            Assert.Equal(ProcessType.BaselineOnly, back.PType);
            // A short string such as ",1,2,3" is refused with false.
            Assert.False(new ProcessInfo_t().FromDataString(",1,2,3"));
            // Commas inside the command line and the path must not be taken as field separators,
            // and the fields after them must still read back.
            process.CommandLine = "\"C:\\Apps, Inc\\svc.exe\" -k";
            process.ExePath = @"C:\Apps, Inc\svc.exe";
            Assert.True(back.FromDataString(process.ToDataString()));
            Assert.True(back.Compare(process));
            Assert.Equal(process.CreationDate, back.CreationDate);

            var entry = new EventLogEx_t {
                TimeStamp = DateTime.UtcNow, Type = EventLogEntryType.Warning, EventID = 0x200,
                Source = "src", Message = "one, two, three"
            };
            var entryBack = new EventLogEx_t();
            Assert.True(entryBack.FromDataString(entry.ToDataString()));
            Assert.Equal("one, two, three", entryBack.Message);
            Assert.Equal(entry.TimeStamp, entryBack.TimeStamp);
            Assert.Equal(DateTimeKind.Utc, entryBack.TimeStamp.Kind);
            // Event is derived from EventID: the first ID gives a name, while 7 gives an empty
            // string.
            Assert.Equal("Windows is starting up", entryBack.Event);
            Assert.False(entryBack.FromDataString("1,2,3"));
            entry.EventID = 7;
            Assert.True(entryBack.FromDataString(entry.ToDataString()));
            Assert.Equal(7, entryBack.EventID);
            Assert.Equal("", entryBack.Event);
        }

        [Fact]
        public void ParseCIMDateNeedsTheDotAtFourteen()
        {
            // The six fraction digits are cut to milliseconds, 890 here; a dot away from index 14,
            // or a shorter fraction, gives DateTime.MinValue.
            Assert.Equal(new DateTime(2021, 3, 4, 5, 6, 7, 890), ADDefines.ParseCIMDate("20210304050607.890123+060"));
            Assert.Equal(DateTime.MinValue, ADDefines.ParseCIMDate("2021030405060.7890123+060"));
            Assert.Equal(DateTime.MinValue, ADDefines.ParseCIMDate("20210304050607.89"));
        }

        [Fact]
        public void LogonHandlerGetsTheDeliveredEventUntilRemoved()
        {
            var got = new List<string>();
            SensLogon2EventHandler handler = (user, session) => got.Add(user + "#" + session);
            SensLogon2.Logon += handler;
            // Removing a handler from an event that has none leaves the subscription in place.
            SensLogon2.Logoff -= handler;
            // Only alice's logon reaches the handler: the logoff event has no subscriber, and
            // bob's logon comes after the handler is removed.
            EventSystemRegistrar.Fire(s => s.Logon("alice", 3));
            EventSystemRegistrar.Fire(s => s.Logoff("alice", 3));
            SensLogon2.Logon -= handler;
            EventSystemRegistrar.Fire(s => s.Logon("bob", 4));
            Assert.Equal(new[] { "alice#3" }, got);
        }
    }
}
