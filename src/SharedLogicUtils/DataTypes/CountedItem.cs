namespace SharedLogicUtils.DataTypes
{
    // An item stack as the inventory service counts it: the item guid split in two longs, and the count.
    public class CountedItem
    {
        public long hi;
        public long lo;
        public int count;
    }
}
