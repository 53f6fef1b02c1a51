/*
 * Stores a logo image as raw bytes together with a layout string.
 */
namespace BrataZa.Core.Modelle;

public class EtikettLogo
{
    public int Id { get; set; }
    public string Layout { get; set; } = "";
    public byte[] Daten { get; set; } = Array.Empty<byte>();
}
