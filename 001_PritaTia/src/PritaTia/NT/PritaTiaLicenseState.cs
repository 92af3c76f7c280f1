namespace PritaTia.NT
{
    /// <summary>
    /// License state shown by the key card.
    /// </summary>
    public enum PritaTiaLicenseState
    {
        /// <summary>License not found.</summary>
        Missing = 0,
        /// <summary>License could not be read.</summary>
        Unreadable = 1,
        /// <summary>License is malformed.</summary>
        Malformed = 2,
        /// <summary>License signature invalid.</summary>
        BadSignature = 3,
        /// <summary>License has expired.</summary>
        Expired = 4,
        /// <summary>License is for another device.</summary>
        WrongDevice = 5,
        /// <summary>License is valid.</summary>
        Valid = 6,
    }
}
