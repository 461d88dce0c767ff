/*
 * Holds a command's numeric id and code; ToString renders them as "Code (ID n)".
 */
using System;

namespace BraraTo.VNServer.LsmConnector.Connector
{
    public class VNServerCommand
    {
        public int Id { get; set; }
        public VNServerCommandCode Code { get; set; }

        public override string ToString()
        {
            return String.Format("{0} (ID {1})", this.Code, this.Id);
        }
    }
}
