/*
 * Requires an integer ID, creation and modification times, and a Deleted flag.
 */
using System;


namespace Faturacao.DBASE.Models
{
    public interface BaseModel
    {
        int ID { get; set; }
        DateTime CreatedOn { get; set; }
        DateTime ModifiedOn { get; set; }
        bool Deleted { get; set; }
    }
}
