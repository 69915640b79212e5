/*
 * A log entry record holding its text, creation time and user key. The constructor sets Id to 0
 * and Data to the local time at construction.
 */
using System;

namespace Faturacao.ExternalServices.Domain
{
    public class FacLog
    {
        public int Id { get; set; }

        public string log { get; set; }

        public DateTime Data { get; set; }

        public int FKUtilizador { get; set; }


        public FacLog()
        {
            Id = 0;
            log = "";
            Data = DateTime.Now;
            FKUtilizador = 0;
        }
    }
}
