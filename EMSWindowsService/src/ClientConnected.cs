/*
 * Keeps one static, process-wide list of connection ID strings.
 */
using System.Collections.Generic;

namespace EMSWindowsService
{
    public static class ClientConnected
    {
        static public List<string> ConnectionIDs = new List<string>();
    }
}
