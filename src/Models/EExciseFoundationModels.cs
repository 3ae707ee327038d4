namespace OutPOSt.Models
{
    /// <summary>
    /// Economic operator (ЕО) visible to the e-Excise token.
    /// </summary>
    public sealed class EExciseEconomicOperator
    {
        public string Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string TaxId { get; set; }
        public int? StateId { get; set; }

        /// <summary>
        /// Shown in pickers as "code · name", falling back to the id.
        /// </summary>
        public override string ToString()
        {
            string name = string.IsNullOrWhiteSpace(Name) ? Id : Name;
            return string.IsNullOrWhiteSpace(Code) ? name : Code + " · " + name;
        }
    }

    /// <summary>
    /// Details of one economic operator; Success is false when the server refused the read.
    /// </summary>
    public sealed class EExciseEconomicOperatorDetails
    {
        public string Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string TaxId { get; set; }
        public int? StateId { get; set; }
        public string StateName { get; set; }
        public bool Success { get; set; }
    }

    /// <summary>
    /// One entry of the e-Excise foundation directories. Id is "Directory:remoteId" so entries
    /// of different directories that share a remote id stay apart.
    /// </summary>
    public sealed class EExciseDirectoryItem
    {
        public string Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }

        public override string ToString() => string.IsNullOrWhiteSpace(Name) ? Code ?? Id : Name;
    }
}
