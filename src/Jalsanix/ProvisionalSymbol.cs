namespace Jalsanix
{
    internal struct ProvisionalSymbol
    {
        // If null, then selector; otherwise fully qualified property.
        public string ClassName;
        public ushort Selector;
    }
}
