namespace DraraRia
{
    /// <summary>
    /// One parameter of a SigmaDSP schematic block (module), with the IC and address it lives at.
    /// </summary>
    public class BlockParameter
    {
        public int IcNumber { get; set; }
        public string AlgorithmDetailedName { get; set; }
        public string ParentCellName { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public uint Address { get; set; }
        public string Data { get; set; }
        public int SizeInBytes { get; set; }
        public int ValueInt { get; set; }
    }

    /// <summary>
    /// A named register of a SigmaDSP schematic.
    /// </summary>
    public class Register
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// A cell of a SigmaDSP schematic.
    /// </summary>
    public class Cell
    {
    }
}
