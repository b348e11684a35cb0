/*
 * Answers -provoke: posts a ping record (action, process, version) to the support portal through
 * Library.valrovanPost and logs the portal's answer.
 */
using webServices;

namespace provoke
{
    public class provoke
    {
        public static void ping(string name, Library.valrovanPost.WriteLogDelegate log)
        {
            Library.valrovanPost poster = new Library.valrovanPost();
            poster.add("action", "ping");
            poster.add("process", name);
            poster.add("version", g.getVersion());
            int code = poster.post(log, false);
            log("ping " + name + " returned " + code.ToString());
        }
    }
}
