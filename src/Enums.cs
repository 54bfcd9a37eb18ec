namespace Safehouse {
// The surface a decoration is placed on.
internal enum Mount { Floor, Wall, Ceiling }

// Catalog shelves. Winter is 0: the plain, non-furnishing group that Decor gives by default.
internal enum Shelf { Winter, Table, Props, Furniture, Plants, Weapons, Storage, Electronics, Trinkets }

// Bindable actions, in the order of Controls' arrays; the names are the saved config keys.
internal enum Act { Menu, Confirm, Cancel, Back, Left, Right, Smaller, Larger, Delete, Undo, FreePlacement, RotationAxis }

// The group that is not a furnishing; any other group makes a tabletop piece.
internal static class FurnishingGroup {
  internal const Shelf None = Shelf.Winter;
}
}
