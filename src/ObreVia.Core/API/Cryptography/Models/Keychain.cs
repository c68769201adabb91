/*
 * Plain data holder pairing an identifier with two key coordinate strings.
 */
using System;

namespace ObreVia.Core.API.Cryptography.Models
{
    public class Keychain
    {
        public Guid Id { get; set; }
        public string KeyX { get; set; }
        public string KeyY { get; set; }
    }
}
