/*
 * Checks how a HyperEvent reads one semicolon-separated engine line: versions, start time,
 * filename, event offset and type, device signature, unit, port, direction, numbers, messages and
 * info. It also checks the fallback value used for each field that cannot be read.
 */
using System;
using UCRecorder;
using Xunit;

namespace UCRecorder.Tests
{
    public class HyperEventTests
    {
        [Fact]
        public void ParsesAnEngineLine()
        {
            // The second argument is added to the unit: 3 + 16 = 19. Without it, as in the lines
            // below, the unit stays 3.
            HyperEvent started = new HyperEvent("1.2;2026-12-13;10:00:00.000;call1.wav;0;-1;SIG;3;1;0;123456;789;a;b;c;info", 16);
            Assert.Equal(1, started.APIVersion);
            Assert.Equal(2, started.EngineVersion);
            Assert.Equal(new DateTime(2026, 12, 13, 10, 0, 0), started.Started);
            Assert.Equal("call1.wav", started.Filename);
            Assert.Equal(HyperEventType.Started, started.EventType);
            // An offset of 0 ms puts the event time exactly at the start time.
            Assert.Equal(started.Started, started.EventTime);
            Assert.Equal("SIG", started.DeviceSignature);
            Assert.Equal(19, started.Unit);
            Assert.Equal(1, started.Port);
            // Direction 0 reads as Inbound, and 1 reads as Outbound in the alerted line.
            Assert.Equal(ConnectionDirection.Inbound, started.Direction);
            Assert.Equal("123456", started.CLI);
            Assert.Equal("789", started.DDI);
            Assert.Equal("a", started.MsgA);
            Assert.Equal("b", started.MsgB);
            Assert.Equal("c", started.MsgC);
            Assert.Equal("info", started.Info);

            // Type codes -1, -2, -3 and 0 read as Started, Alerted, Connected and Disconnected.
            // The ms offset is added to the start time: 1500 gives 1.5 seconds after the start.
            HyperEvent alerted = new HyperEvent("1.2;2026-12-13;10:00:00.000;call1.wav;1500;-2;SIG;3;1;1;123456;789;;;;");
            Assert.Equal(HyperEventType.Alerted, alerted.EventType);
            Assert.Equal(new DateTime(2026, 12, 13, 10, 0, 1, 500), alerted.EventTime);
            Assert.Equal(3, alerted.Unit);
            Assert.Equal(ConnectionDirection.Outbound, alerted.Direction);

            HyperEvent connected = new HyperEvent("1.2;2026-12-13;10:00:00.000;call1.wav;2000;-3;SIG;3;1;0;123456;789;;;;");
            Assert.Equal(HyperEventType.Connected, connected.EventType);
            Assert.Equal(new DateTime(2026, 12, 13, 10, 0, 2), connected.EventTime);

            HyperEvent disconnected = new HyperEvent("1.2;2026-12-13;10:00:00.000;call1.wav;9000;0;SIG;3;1;0;123456;789;;;;");
            Assert.Equal(HyperEventType.Disconnected, disconnected.EventType);
            Assert.Equal(new DateTime(2026, 12, 13, 10, 0, 9), disconnected.EventTime);
        }

        [Fact]
        public void FallsBackOnUnreadableFields()
        {
            // Each field here is unreadable or empty. The assertions below show the fallbacks:
            // versions 0, a fixed start time, Disconnected for the unknown code -9, -1 for unit
            // and port, and Inbound for direction.
            HyperEvent evt = new HyperEvent("x.y;not a date;;call1.wav;0;-9;SIG;u;p;d;;;;;;", 16);
            Assert.Equal(0, evt.APIVersion);
            Assert.Equal(0, evt.EngineVersion);
            Assert.Equal(new DateTime(2000, 1, 1), evt.Started);
            Assert.Equal(HyperEventType.Disconnected, evt.EventType);
            Assert.Equal(-1, evt.Unit);
            Assert.Equal(-1, evt.Port);
            Assert.Equal(ConnectionDirection.Inbound, evt.Direction);
        }
    }
}
