/*
 * Defines the KeyPlan choices for key length, from fixed day presets to Custom and Forever, and
 * keeps two fixed hexadecimal string constants in ServerKey.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace AcMonitor;

/// <summary>Длительность ключа: фиксированные пресеты или произвольная.</summary>
public enum KeyPlan { Days3, Days7, Days14, Month, Custom, Forever }

internal static class ServerKey
{
    public const string PublicX = "A48DAC6EC9EF5206D8F45D3C33D125561E5685F27E1EFF6B05E6FA1474969B80";
    public const string PublicY = "F2FBD7FF50FF190EF467BAB746A344215CB08F45F4F8FF63B9DE042276346FDA";
}
