namespace SharedLogicUtils.source.Config
{
    // A value of the "compendium-mismatches_0.0" document: the guid that replaced a guid the compendium no longer has.
    public class CompendiumMismatchItem
    {
        public string goodGuid;
    }
}
