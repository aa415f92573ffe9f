/*
 * Outcome of a bank command: a success flag, false by default, plus detail text.
 */
namespace SelviRel
{
    public class BCResult : IBCResult
    {
        public bool CommandOK { get; set; }
        public string Details { get; set; }
    }
}
