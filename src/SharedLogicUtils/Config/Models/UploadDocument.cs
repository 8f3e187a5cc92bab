namespace SharedLogicUtils.Config.Models
{
    // A config document in the form it is authored and shipped (local JSON files); a struct, default when not found.
    public struct UploadDocument
    {
        public string id;
        public UploadDocumentEntry[] values;
    }
}
