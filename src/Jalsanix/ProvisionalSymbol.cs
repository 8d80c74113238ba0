namespace Jalsanix
{
    internal struct ProvisionalSymbol
    {
        // If null, then selector; otherwise fully qualified property.
        public string ClassNmae;
        public ushort Selector;
    }
}
