/*
 * Avatar equipment slots; Undefined marks no slot.
 */
namespace Pelberia.Common.Multiplayer.Avatars
{
    public enum EquipmentType
    {
        Undefined,
        Head,
        Beard,
        Hair,
        Shirts,
        Eyes,
        Stubble,
        Gloves,
        UnderGlove,
        Shoes,
        FaceMasks
    }
}
