using System;

namespace SelvoMex.Sms;

/// <summary>Configuration for the selected outbound SMS provider.</summary>
public sealed class SmsProviderOptions
{
    /// <summary>
    /// Name of the configuration section holding these settings.
    /// </summary>
    public const string SectionName = "Sms";

    /// <summary>Serial port, for example COM3 on Windows or /dev/ttyUSB0 on Linux.</summary>
    public string? ModemPortName { get; set; }

    /// <summary>Optional SIM PIN for the modem.</summary>
    public string? ModemPin { get; set; }

    public int ModemBaudRate { get; set; } = 115_200;

    /// <summary>
    /// Both timeouts are in whole seconds: 20 for the modem and 15 for the gateway by default.
    /// </summary>
    public int ModemTimeoutSeconds { get; set; } = 20;

    /// <summary>Base URL of the SMS gateway API.</summary>
    public Uri? GatewayBaseAddress { get; set; }

    public string? GatewayApiKey { get; set; }

    public string? GatewaySenderId { get; set; }

    public int GatewayTimeoutSeconds { get; set; } = 15;
}
