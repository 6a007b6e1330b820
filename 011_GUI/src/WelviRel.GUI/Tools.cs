/*
 * Defines the set of editing tools as an enum whose members carry metadata in attributes. Each
 * member has a LocalizedDescription attribute keyed by an "Enm_" string. Every member except None
 * also has an AssociatedCursor attribute naming a cursor. Code that reads these attributes by
 * reflection gets a display key and a cursor name for a tool value, with no lookup table to keep
 * in step.
 */
using System.Windows;
using System.Windows.Controls;
using Synevan.Data;
using Synevan.App;
using Synevan.Shapes;
using Synevan.Localize;

namespace WelviRel.GUI
{
#pragma warning disable 1591
    /// <summary>
    /// Only None has an explicit value, so the rest count up from it: Select is 1, Point is 2, and
    /// so on to ResultSection at 24. Inserting a member anywhere but the end renumbers every later
    /// member. Any integer value that has been stored or compared would then point to a different
    /// tool.
    /// </summary>
    public enum ETool
    {
        /// <summary>
        /// None is the only member without an AssociatedCursor attribute, so a reflection lookup
        /// for its cursor attribute finds nothing.
        /// </summary>
        [LocalizedDescription("Enm_None")]               None=0,
        /// <summary>
        /// Only Select, Zoom, Pan and WaterTable name their own cursors. Every other tool shares
        /// CursorDraw.
        /// </summary>
        [LocalizedDescription("Enm_Select")]             [AssociatedCursor("CursorSelect")]             Select,
        [LocalizedDescription("Enm_Point")]              [AssociatedCursor("CursorDraw")]               Point,
        [LocalizedDescription("Enm_Line")]               [AssociatedCursor("CursorDraw")]               Line,
        [LocalizedDescription("Enm_Arc")]                [AssociatedCursor("CursorDraw")]               Arc,
        [LocalizedDescription("Enm_Circle")]             [AssociatedCursor("CursorDraw")]               Circle,
        [LocalizedDescription("Enm_Rectangle")]          [AssociatedCursor("CursorDraw")]               Rectangle,
        [LocalizedDescription("Enm_Zoom")]               [AssociatedCursor("CursorZoom")]               Zoom,
        [LocalizedDescription("Enm_Pan")]                [AssociatedCursor("CursorPan")]                Pan,
        [LocalizedDescription("Enm_Connector")]          [AssociatedCursor("CursorDraw")]               Connector,
        [LocalizedDescription("Enm_Move")]               [AssociatedCursor("CursorDraw")]               Move,
        [LocalizedDescription("Enm_Copy")]               [AssociatedCursor("CursorDraw")]               Copy,
        [LocalizedDescription("Enm_Paste")]              [AssociatedCursor("CursorDraw")]               Paste,
        [LocalizedDescription("Enm_Scale")]              [AssociatedCursor("CursorDraw")]               Scale,
        [LocalizedDescription("Enm_Rotate")]             [AssociatedCursor("CursorDraw")]               Rotate,
        [LocalizedDescription("Enm_WaterTable")]         [AssociatedCursor("CursorWaterTable")]         WaterTable,
        [LocalizedDescription("Enm_ShearJoint")]         [AssociatedCursor("CursorDraw")]               ShearJoint,
        [LocalizedDescription("Enm_GeoGrid")]            [AssociatedCursor("CursorDraw")]               GeoGrid,
        [LocalizedDescription("Enm_Plate")]              [AssociatedCursor("CursorDraw")]               Plate,
        [LocalizedDescription("Enm_Pile")]               [AssociatedCursor("CursorDraw")]               Pile,
        [LocalizedDescription("Enm_Nail")]               [AssociatedCursor("CursorDraw")]               Nail,
        [LocalizedDescription("Enm_FixedEndAnchor")]     [AssociatedCursor("CursorDraw")]               FixedEndAnchor,
        [LocalizedDescription("Enm_MeshFan")]            [AssociatedCursor("CursorDraw")]               MeshFan,
        [LocalizedDescription("Enm_ResultPoint")]        [AssociatedCursor("CursorDraw")]               ResultPoint,
        /// <summary>
        /// Append new tools after this member so the existing numeric values stay the same.
        /// </summary>
        [LocalizedDescription("Enm_ResultSection")]      [AssociatedCursor("CursorDraw")]               ResultSection
    }
#pragma warning restore 1591

}
