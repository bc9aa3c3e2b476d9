/*
 * Declares five license states, numbered 0 to 4 by order.
 */
using System.Data.SqlClient;
using System.Security.Cryptography;

namespace AltaVo.Services
{
    public enum LicenseState { None, Permanent, Active, Expired, Tampered }
}
