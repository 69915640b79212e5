/*
 * Declares a contract for objects that expose a read-only, human-readable name.
 */
namespace Faturacao.Logs.Models
{
    using System;

    public interface IDesc
    {
        String HumanName { get; }
    }
}
