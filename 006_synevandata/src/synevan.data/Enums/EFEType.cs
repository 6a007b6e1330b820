namespace Synevan.Data
{
    /// <summary>
    /// Enumeration of FE analysis object types.
    /// </summary>
    public enum EFEType
    {
        /// <summary>Empty FE.</summary>
        [AssociatedResType(EResType.None)]
        [AssociatedMapType(EResType.None)]
        [AssociatedSROption(ESROption.None)]
        Empty = 0,
        /// <summary>Solid finite element.</summary>
        [AssociatedResType(EResType.Solids)]
        [AssociatedMapType(EResType.Solids)]
        [AssociatedSROption(Data.ESROption.Solids)]
        Solid,
        /// <summary>Solid-solid interface finite element.</summary>
        [AssociatedResType(EResType.None)]
        [AssociatedMapType(EResType.Solids)]
        [AssociatedSROption(Data.ESROption.Solids)]
        JointSolid,
        /// <summary>Solid-structure interface finite element.</summary>
        [AssociatedResType(EResType.None)]
        [AssociatedMapType(EResType.Solids)]
        [AssociatedSROption(Data.ESROption.None)]
        JointFlow,
        /// <summary>Plate finite element.</summary>
        [AssociatedResType(EResType.Structs)]
        [AssociatedMapType(EResType.Structs)]
        [AssociatedSROption(ESROption.Structs)]
        Plate,
        /// <summary>Nail finite element.</summary>
        [AssociatedResType(EResType.Structs)]
        [AssociatedMapType(EResType.Structs)]
        [AssociatedSROption(ESROption.Structs)]
        Nail,
        /// <summary>Pile finite element.</summary>
        [AssociatedResType(EResType.Structs)]
        [AssociatedMapType(EResType.Structs)]
        [AssociatedSROption(ESROption.Structs)]
        Pile,
        /// <summary>GeoGrid finite element.</summary>
        [AssociatedResType(EResType.Structs)]
        [AssociatedMapType(EResType.Structs)]
        [AssociatedSROption(ESROption.Structs)]
        GeoGrid,
        /// <summary>Connector finite element.</summary>
        [AssociatedResType(EResType.Structs)]
        [AssociatedMapType(EResType.Structs)]
        [AssociatedSROption(ESROption.Structs)]
        Connector,
        /// <summary>Hinge finite element.</summary>
        [AssociatedResType(EResType.Structs)]
        [AssociatedMapType(EResType.Structs)]
        [AssociatedSROption(ESROption.Structs)]
        Hinge,
        /// <summary>Reaction finite element.</summary>
        [AssociatedResType(EResType.Nodes)]
        [AssociatedMapType(EResType.None)]
        [AssociatedSROption(ESROption.None)]
        Reaction,
        /// <summary>Anchor finite element.</summary>
        [AssociatedResType(EResType.Nodes)]
        [AssociatedMapType(EResType.Nodes)]
        [AssociatedSROption(ESROption.Structs)]
        Anchor,
        /// <summary>Spring base finite element.</summary>
        [AssociatedResType(EResType.Nodes)]
        [AssociatedMapType(EResType.Nodes)]
        [AssociatedSROption(ESROption.Solids)]
        SpringBase,
        /// <summary>Spring shaft finite element.</summary>
        [AssociatedResType(EResType.Structs)]
        [AssociatedMapType(EResType.Structs)]
        [AssociatedSROption(ESROption.Solids)]
        SpringShaft,
        /// <summary>Face shape.</summary>
        [AssociatedResType(EResType.None)]
        [AssociatedMapType(EResType.None)]
        [AssociatedSROption(ESROption.None)]
        Face,
        /// <summary>Line shape.</summary>
        [AssociatedResType(EResType.None)]
        [AssociatedMapType(EResType.None)]
        [AssociatedSROption(ESROption.None)]
        Line,
        /// <summary> Node shape.</summary>
        [AssociatedResType(EResType.None)]
        [AssociatedMapType(EResType.None)]
        [AssociatedSROption(ESROption.None)]
        Node
    }
}
