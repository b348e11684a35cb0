/*
 * Declares Resp, a response shape holding a status string and an Errors value.
 */
namespace SU
{
    public class Resp
    {
        public Errors Errors;
        public string Status;
    }
}
