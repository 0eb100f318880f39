/*
 * Defines the selectable encryption algorithms, numbered one to four.
 */
using System.Security.Cryptography;

namespace LanroVik.Plugins.Common

{
    public enum EncryptionAlgorithm
    {
        Des = 1,
        Rc2 = 2,
        Rijndael = 3,
        TripleDes = 4
    }
}
