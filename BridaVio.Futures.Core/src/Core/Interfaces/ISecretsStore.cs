/*
 * Stores values by name: Protect takes plain text, while Unprotect, Last4 and UpdatedAtUtc return
 * nullable results that callers must handle.
 */
using System;

namespace BridaVio.Futures.Core.Interfaces
{
    public interface ISecretsStore
    {
        bool Has(string name);
        void Protect(string name, string plainText);
        string? Unprotect(string name);
        string? Last4(string name);
        DateTime? UpdatedAtUtc(string name);
        void Remove(string name);
    }
}
