namespace CardDatabase.DataAccess
{
    // The card database table of a set (a binary config value); no caller reads a record yet.
    public class CardDataTable
    {
    }
}
