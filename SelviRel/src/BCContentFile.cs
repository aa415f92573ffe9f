/*
 * One transferred file: optional ID, a name and its text content.
 */
namespace SelviRel
{
    public class BCContentFile : IBCContentFile
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Content { get; set; }
    }
}
