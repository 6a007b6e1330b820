/*
 * Classifies materials and ties each visible category through attributes to an EResType, whose own
 * attribute in turn names a shape class, an FE type, a color key and a localization key. Values
 * start at Solids = 1, so 0 is not a named category. Aliases repeat all of their target's
 * attributes, including Hidden("SynevanG3") on the Fluids names. The eight members from FRICTION
 * to Solid carry no attributes.
 */
namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enumeration of material categories.
    /// </summary>
    /// <remarks>
    /// AssociatedColorAttribute is used for coloring of each sub type.
    /// </remarks>
    public enum EMaterialCategory
    {
        /// <summary>Solid materials.</summary>
        [AssociatedResType(EResType.Solids)]
        [AssociatedFEType(EFEType.Solid)]
        [AssociatedColor("Solid")]
        [LocalizedDescription("Enm_Solids")]
        Solids = 1,

        /// <summary>Fluid materials.</summary>
        [AssociatedResType(EResType.Solids)]
        [AssociatedFEType(EFEType.Solid)]
        [AssociatedColor("Fluid")]
        [LocalizedDescription("Enm_Fluids")]
        [Hidden("SynevanG3")]
        Fluids,

        /// <summary>Plate materials.</summary>
        [AssociatedResType(EResType.Structs)]
        [AssociatedFEType(EFEType.Plate)]
        [AssociatedColor("Plate")]
        [LocalizedDescription("Enm_Plates")]
        Plates,

        /// <summary>Connector materials.</summary>
        [AssociatedResType(EResType.Structs)]
        [AssociatedFEType(EFEType.Connector)]
        [AssociatedColor("Connector")]
        [LocalizedDescription("Enm_Connectors")]
        Connectors,

        /// <summary>Geogrid materials.</summary>
        [AssociatedResType(EResType.Structs)]
        [AssociatedFEType(EFEType.GeoGrid)]
        [AssociatedColor("GeoGrid")]
        [LocalizedDescription("Enm_GeoGrids")]
        Geogrids,

        /// <summary>Hinge materials.</summary>
        [AssociatedResType(EResType.None)]
        [AssociatedFEType(EFEType.Hinge)]
        [AssociatedColor("Hinge")]
        [LocalizedDescription("Enm_Hinges")]
        Hinges,

        /// <summary>Pile materials.</summary>
        [AssociatedResType(EResType.Structs)]
        [AssociatedFEType(EFEType.Pile)]
        [AssociatedColor("Pile")]
        [LocalizedDescription("Enm_PileRows")]
        PileRows,

        /// <summary>Nail materials.</summary>
        [AssociatedResType(EResType.Structs)]
        [AssociatedFEType(EFEType.Nail)]
        [AssociatedColor("Nail")]
        [LocalizedDescription("Enm_NailRows")]
        NailRows,

        /// <summary>Shell materials.</summary>
        [AssociatedResType(EResType.Structs)]
        [AssociatedFEType(EFEType.Nail)]
        [AssociatedColor("Nail")]
        [LocalizedDescription("Enm_NailRows")]
        Shells,
        /// <summary>Panel materials.</summary>
        [AssociatedResType(EResType.Structs)]
        [AssociatedFEType(EFEType.Nail)]
        [AssociatedColor("Nail")]
        [LocalizedDescription("Enm_NailRows")]
        Panels,
        /// <summary>
        /// FRICTION through Solid take 11 to 18 after Panels = 10, and with no attributes any
        /// lookup of result type, FE type, color or text for them finds nothing. Shells (9) and
        /// Panels (10) above carry the same FE type, color and text key as NailRows (8), so those
        /// lookups return identical values for all three.
        /// </summary>
        FRICTION,
        BEAM,
        Interface,
        Support,
        Structure,
        Hmc,
        Trai,
        /// <summary>
        /// Solid is 18, a different value from Solids (1), and the SOLID alias at the end resolves
        /// to it, not to the Solids category.
        /// </summary>
        Solid,
        /// <summary>
        /// Soil, soilAndRock, Geomechanical and MNSoil all resolve to Solids (1) and copy its
        /// result type, FE type, color and key, so a category read in under any of these names
        /// behaves as Solids.
        /// </summary>
        [AssociatedResType(EResType.Solids)]
        [AssociatedFEType(EFEType.Solid)]
        [AssociatedColor("Solid")]
        [LocalizedDescription("Enm_Solids")]
        Soil = Solids,
        [AssociatedResType(EResType.Solids)]
        [AssociatedFEType(EFEType.Solid)]
        [AssociatedColor("Solid")]
        [LocalizedDescription("Enm_Solids")]
        soilAndRock = Solids,
        [AssociatedResType(EResType.Solids)]
        [AssociatedFEType(EFEType.Solid)]
        [AssociatedColor("Solid")]
        [LocalizedDescription("Enm_Solids")]
        Geomechanical = Solids,
        [AssociatedResType(EResType.Solids)]
        [AssociatedFEType(EFEType.Solid)]
        [AssociatedColor("Solid")]
        [LocalizedDescription("Enm_Solids")]
        MNSoil = Solids,
        /// <summary>
        /// Water and the four Fluids aliases after it resolve to 2 and keep Hidden("SynevanG3")
        /// along with the Solids result type and Solid FE type of Fluids, so filtering by that
        /// Hidden argument treats every fluid name the same.
        /// </summary>
        [AssociatedResType(EResType.Solids)]
        [AssociatedFEType(EFEType.Solid)]
        [AssociatedColor("Fluid")]
        [LocalizedDescription("Enm_Fluids")]
        [Hidden("SynevanG3")]
        Water = Fluids,
        /// <summary>
        /// water differs from Water only in case; it is a separate name with the same value, so a
        /// case-sensitive parse of either spelling reaches Fluids.
        /// </summary>
        [AssociatedResType(EResType.Solids)]
        [AssociatedFEType(EFEType.Solid)]
        [AssociatedColor("Fluid")]
        [LocalizedDescription("Enm_Fluids")]
        [Hidden("SynevanG3")]
        water = Fluids,
        [AssociatedResType(EResType.Solids)]
        [AssociatedFEType(EFEType.Solid)]
        [AssociatedColor("Fluid")]
        [LocalizedDescription("Enm_Fluids")]
        [Hidden("SynevanG3")]
        Fluid = Fluids,
        [AssociatedResType(EResType.Solids)]
        [AssociatedFEType(EFEType.Solid)]
        [AssociatedColor("Fluid")]
        [LocalizedDescription("Enm_Fluids")]
        [Hidden("SynevanG3")]
        Groundwater = Fluids,
        [AssociatedResType(EResType.Solids)]
        [AssociatedFEType(EFEType.Solid)]
        [AssociatedColor("Fluid")]
        [LocalizedDescription("Enm_Fluids")]
        [Hidden("SynevanG3")]
        Hydraulic = Fluids,
        /// <summary>
        /// PLATE and PlateElement resolve to Plates (3), with result type Structs, which EResType
        /// links to the Edge shape.
        /// </summary>
        [AssociatedResType(EResType.Structs)]
        [AssociatedFEType(EFEType.Plate)]
        [AssociatedColor("Plate")]
        [LocalizedDescription("Enm_Plates")]
        PLATE = Plates,
        [AssociatedResType(EResType.Structs)]
        [AssociatedFEType(EFEType.Plate)]
        [AssociatedColor("Plate")]
        [LocalizedDescription("Enm_Plates")]
        PlateElement = Plates,
        /// <summary>
        /// ANCHOR and Anchor both resolve to Connectors (4) and carry its Connector FE type and
        /// color.
        /// </summary>
        [AssociatedResType(EResType.Structs)]
        [AssociatedFEType(EFEType.Connector)]
        [AssociatedColor("Connector")]
        [LocalizedDescription("Enm_Connectors")]
        ANCHOR = Connectors,
        [AssociatedResType(EResType.Structs)]
        [AssociatedFEType(EFEType.Connector)]
        [AssociatedColor("Connector")]
        [LocalizedDescription("Enm_Connectors")]
        Anchor = Connectors,
        [AssociatedResType(EResType.Structs)]
        [AssociatedFEType(EFEType.GeoGrid)]
        [AssociatedColor("GeoGrid")]
        [LocalizedDescription("Enm_GeoGrids")]
        GEOTEXTILE = Geogrids,
        [AssociatedResType(EResType.Structs)]
        [AssociatedFEType(EFEType.GeoGrid)]
        [AssociatedColor("GeoGrid")]
        [LocalizedDescription("Enm_GeoGrids")]
        GeoGrid = Geogrids,
        /// <summary>
        /// Nail and REBAR resolve to NailRows (8), not to Shells or Panels, even though all three
        /// share attributes.
        /// </summary>
        [AssociatedResType(EResType.Structs)]
        [AssociatedFEType(EFEType.Nail)]
        [AssociatedColor("Nail")]
        [LocalizedDescription("Enm_NailRows")]
        Nail = NailRows,
        [AssociatedResType(EResType.Structs)]
        [AssociatedFEType(EFEType.Nail)]
        [AssociatedColor("Nail")]
        [LocalizedDescription("Enm_NailRows")]
        REBAR = NailRows,
        /// <summary>
        /// PileRSEpile resolves to PileRows (7), with FE type Pile.
        /// </summary>
        [AssociatedResType(EResType.Structs)]
        [AssociatedFEType(EFEType.Pile)]
        [AssociatedColor("Pile")]
        [LocalizedDescription("Enm_PileRows")]
        PileRSEpile = PileRows,
        /// <summary>
        /// SOLID aliases Solid (18) and carries no attributes, unlike Soil and the other Solids
        /// aliases, which resolve to 1.
        /// </summary>
        SOLID = Solid
    }
}
