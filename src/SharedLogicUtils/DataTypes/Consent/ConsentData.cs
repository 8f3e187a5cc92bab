namespace SharedLogicUtils.DataTypes.Consent
{
    // One consent contract and whether the player accepted it; read from and written back to the consent query.
    public class ConsentData
    {
        public string contractId;
        /// <summary>
        /// Defaults to false, so a newly created record counts as not accepted.
        /// </summary>
        public bool accepted;
    }
}
