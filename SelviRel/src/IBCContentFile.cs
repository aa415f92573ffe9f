/*
 * Contract for one transferred file: identifier, name and text content.
 */
namespace SelviRel
{
    public interface IBCContentFile
    {
        string ID { get; set; }
        string Name { get; set; }
        string Content { get; set; }
    }

}
