/*
 * Plain data holders with public fields or auto-properties and no behaviour: a named, addressed
 * logical group listing object-component references, an object component with address, size,
 * initialization flag and input-file reference, and two symbol records. Nothing here checks or
 * links the objects, so whether a group's reference strings match a component's id depends on the
 * code that fills them.
 */
using System.Collections.Generic;

namespace DraraRia
{
    public class LogicalGroup
    {
        public string sName;
        public string sId;
        public string sAddress;
        /// <summary>
        /// References are kept as strings rather than ObjectComponent instances, and the list is
        /// null until assigned.
        /// </summary>
        public List<string> sObjectComponentRefs;
    };

    public class ObjectComponent
    {
        public string sId;
        public string sName;
        public string sAddress;
        public bool bInitialized;
        public int iSize;
        public string sInputFilePath;
        public string sInputFileRef;
        public bool hasInputFileRef;
        public string  sObjectComponentRef;

    };

    public class Symbol_old
    {
        public string LogicalGroupName;
        public string LogicalGroupId;
        public string Name;
        public int Address;
        public int Size;
        private bool Uninitialized = false;
    };

    public class Symbol
    {
        public string SymbolName { get; set; }
        public string Address { get; set; }
        public string sId { get; set; }
        public string LogicalGroupName { get; set; }
        public string InputFileRef { get; set; }
        public string InputFilePath { get; set; }
        public int iSize { get; set; }
        public bool hasObjectComponentRef { get; set; }
        public string ObjectComponentRef { get; set; }
        public string st_bind { get; set; }
        public string st_type { get; set; }

    };
}
