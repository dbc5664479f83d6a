/*
 * Unit tests of the parsers and mappers. They cover picking the drive and COM port from PnP data,
 * recognising bootloader ids, reading session folder timestamps and serial replies, converting
 * time for the RTC, and turning exceptions into user messages. Each test calls a static method on
 * fixed input, and no device or network is involved.
 */
using System.IO;
using System.Net.Http;
using Xunit;

namespace LandaNex.Tests;

public class DeviceMatchParserTests
{
    /// <summary>
    /// Builds a PnP disk whose instance id ends in its letter. Only the container and model vary
    /// between cases.
    /// </summary>
    private static PnpDisk Disk(string letter, string container, string model = "BRT AUDIO 1.0") =>
        new($"USBSTOR\\DISK&VEN_X&PROD_Y\\{letter}", container, letter, model);

    [Fact]
    public void Container_match_wins_over_a_named_disk()
    {
        var disks = new[] { Disk("E:", ""), Disk("F:", "{C1}", "Generic Flash") };
        // The container id matches regardless of case ("{c1}" against "{C1}"). That match beats
        // E:, which carries the default model name.
        Assert.Equal(("F:", "ContainerId"), DeviceMatchParser.SelectDrive(new[] { "E:", "F:" }, disks, "{c1}"));
    }

    [Fact]
    public void Name_is_believed_only_when_it_picks_out_one_removable_drive()
    {
        var one = new[] { Disk("E:", ""), Disk("G:", "", "Generic Flash") };
        // Only E: has the default model, so the name picks out exactly one drive.
        Assert.Equal(("E:", "disk name"), DeviceMatchParser.SelectDrive(new[] { "E:", "G:" }, one, ""));

        // Both disks have the default model, which is ambiguous, so nothing is chosen.
        var two = new[] { Disk("E:", ""), Disk("F:", DeviceMatchParser.NoContainerId) };
        Assert.Equal(("", ""), DeviceMatchParser.SelectDrive(new[] { "E:", "F:" }, two, ""));

        // A disk in another container is off the table once the port's container is known,
        // and a disk whose letter is not a mounted removable volume never counts.
        Assert.Equal(("", ""), DeviceMatchParser.SelectDrive(new[] { "E:" }, new[] { Disk("E:", "{C2}") }, "{C1}"));
        Assert.Equal(("", ""), DeviceMatchParser.SelectDrive(new[] { "F:" }, new[] { Disk("E:", "") }, ""));
    }

    [Fact]
    public void Com_port_and_bootloader_ids_are_recognised()
    {
        var ports = new[] { new PnpPort("USB\\X", "USB Composite", "{A}"), new PnpPort("USB\\Y", "USB Serial Device (COM7)", "{B}") };
        // The port whose name holds "(COM7)" is chosen, along with its container id.
        Assert.Equal(("COM7", "{B}"), DeviceMatchParser.SelectComPort(ports));
        Assert.Null(DeviceMatchParser.SelectComPort(new[] { ports[0] }));

        // The id is formed from the vendor id as four hex digits plus a product part. The device's
        // normal hardware id fragment must not count as a bootloader.
        Assert.True(DeviceMatchParser.IsBootloaderId($"USB\\VID_{AppConfig.UsbVendorId:X4}&PID_0021\\1"));
        Assert.False(DeviceMatchParser.IsBootloaderId($"USB\\{AppConfig.UsbHardwareIdFragment}\\1"));
    }
}

public class SessionFolderParserTests
{
    [Theory]
    [InlineData("2026-03-04_091502", "2026-03-04T09:15:02")]
    [InlineData("REC_2026-03-04_091502", "2026-03-04T09:15:02")]
    [InlineData("2026-03-04_0915", null)]
    [InlineData("2026-13-04_091502", null)]
    [InlineData("misc", null)]
    [InlineData("2026-03-04_09x502", null)]
    public void Parses_only_a_verified_timestamp(string folder, string? expected)
    {
        // A folder name that does not parse yields DateTime.MinValue instead of throwing. A REC_
        // prefix is accepted. A missing seconds part, month 13 or a non-digit are all rejected.
        DateTime parsed = SessionFolderParser.ParseFolderTimestamp(folder);
        Assert.Equal(expected is null ? DateTime.MinValue : DateTime.Parse(expected), parsed);
    }
}

public class SerialResponseParserTests
{
    [Fact]
    public void Identity_needs_a_serial_number()
    {
        // A missing firmware line defaults to "unknown", but a missing serial line throws.
        var id = SerialResponseParser.ParseIdentity("Ixritix\r\nFirmware Rev: 2.1.0\r\nSerial #: 00A1B2C3\r\n");
        Assert.Equal(new DeviceIdentity("00A1B2C3", "2.1.0"), id);
        Assert.Equal("unknown", SerialResponseParser.ParseIdentity("Serial #: 0F").FirmwareRev);
        Assert.Throws<InvalidDataException>(() => SerialResponseParser.ParseIdentity("Firmware Rev: 2.1.0"));
    }

    [Fact]
    public void Line_responses_are_checked()
    {
        Assert.Equal("ab12", SerialResponseParser.ParseSignResponse("OK: ab12"));
        Assert.Throws<InvalidDataException>(() => SerialResponseParser.ParseSignResponse("ERR"));
        // The id must be eight hex characters, and mixed case is kept. Seven characters are
        // rejected.
        Assert.Equal("0A1b2C3d", SerialResponseParser.ParseGetIdResponse("0A1b2C3d"));
        Assert.Throws<InvalidDataException>(() => SerialResponseParser.ParseGetIdResponse("0A1B2C3"));
        // "NONE" means no linked user and gives null. An address is returned as is, and other text
        // throws.
        Assert.Null(SerialResponseParser.ParseGetUserResponse("NONE"));
        Assert.Equal("a@b.org", SerialResponseParser.ParseGetUserResponse("a@b.org"));
        Assert.Throws<InvalidDataException>(() => SerialResponseParser.ParseGetUserResponse("nobody"));
        // Two OK replies pass without throwing, while ERR replies throw InvalidOperationException.
        SerialResponseParser.ParseRtcResponse("OK", "OK");
        Assert.Throws<InvalidOperationException>(() => SerialResponseParser.ParseRtcResponse("ERR", "ERR"));
    }

    [Fact]
    public void Rtc_seconds_carry_the_zone_offset()
    {
        var utc = new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
        // The RTC receives local wall-clock seconds. At +1 h, 12:00Z reads 13:00, which adds
        // 3,600. At -5 h it subtracts 18,000.
        Assert.Equal(utc.ToUnixTimeSeconds(), SerialComms.RtcSecondsFor(utc));
        Assert.Equal(utc.ToUnixTimeSeconds() + 3600, SerialComms.RtcSecondsFor(utc.ToOffset(TimeSpan.FromHours(1))));
        Assert.Equal(utc.ToUnixTimeSeconds() - 5 * 3600, SerialComms.RtcSecondsFor(utc.ToOffset(TimeSpan.FromHours(-5))));
    }
}

public class ErrorMessagesTests
{
    [Fact]
    public void Edge_function_failures_map_by_phase_and_status()
    {
        // The message depends on both the context string and the HTTP status.
        string For(string context, int status) => ErrorMessages.ForPipeline(new EdgeFunctionException(context, status, "x"));

        // The same 401 status gives different messages in the verify-device and resolve-user
        // phases.
        Assert.Contains("hasn't been registered", For("verify-device phase 1", 404));
        Assert.Contains("authentication failed", For("verify-device phase 2", 401));
        Assert.Contains("session expired", For("resolve-user", 401));
        Assert.Contains("denied", For("resolve-user", 403));
        Assert.Contains("temporarily unavailable", For("resolve-user", 503));
        // A status with no special meaning, such as 400, falls back to the generic text.
        Assert.Contains("Could not complete", For("resolve-user", 400));
    }

    [Fact]
    public void Other_pipeline_failures_are_told_apart()
    {
        // The network failure is recognised even when HttpRequestException is only the inner
        // exception.
        Assert.Contains("reach the Ixritix server", ErrorMessages.ForPipeline(new Exception("x", new HttpRequestException())));
        Assert.Contains("isn't responding", ErrorMessages.ForPipeline(new InvalidDataException("Serial number not found")));
        Assert.Contains("Lost connection", ErrorMessages.ForPipeline(new InvalidOperationException("Serial port is not open.")));
        // TaskCanceledException means a timeout, but a plain OperationCanceledException does not.
        // They are told apart even though the first derives from the second.
        Assert.Contains("timed out", ErrorMessages.ForPipeline(new TaskCanceledException()));
        Assert.Contains("unexpected error", ErrorMessages.ForPipeline(new OperationCanceledException(new CancellationToken(true))));
    }

    [Fact]
    public void File_upload_failures_map_by_tus_status()
    {
        Assert.Contains("not authorised", ErrorMessages.ForFileUpload(new TusException("patch", 403, "")));
        Assert.Contains("temporarily unavailable", ErrorMessages.ForFileUpload(new TusException("create", 503, "")));
        // 413 gets no message of its own, so the exact generic retry text is expected.
        Assert.Equal("Upload failed — will retry on next connection.", ErrorMessages.ForFileUpload(new TusException("create", 413, "")));
        Assert.Contains("interrupted", ErrorMessages.ForFileUpload(new HttpRequestException()));
    }
}
