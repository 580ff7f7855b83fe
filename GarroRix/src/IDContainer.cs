namespace GarroRix
{
    /// <summary>
    /// Holds one ID value, such as a division's property ID read from the device structure.
    /// </summary>
    public class IDContainer<T>
    {
        public IDContainer(T id)
        {
            ID = id;
        }

        public T ID { get; set; }
    }
}
