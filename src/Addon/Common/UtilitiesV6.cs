/*
 * Flattens device trees and device-property trees into F# lists in pre-order, with each node
 * placed before its descendants.
 */
using System.Linq;
using Microsoft.FSharp.Collections;
using IReaverAdapter.V6;

namespace Addon.Common
{
    public static class UtilitiesV6
    {
        public static FSharpList<DeviceV6> FlattenDeviceTreeV6(DeviceV6 device)
        {
            var descendants = device.children.SelectMany(child => FlattenDeviceTreeV6(child));
            // Cons puts the node ahead of its flattened children, so a leaf yields a one-element
            // list.
            return FSharpList<DeviceV6>.Cons(device, ListModule.OfSeq(descendants));
        }

        public static FSharpList<DevicePropertyV6> FlattenPropertyTreeV6(DevicePropertyV6 property)
        {
            // Same recursion as for devices, but it walks the nested properties collection.
            var descendants = property.properties.SelectMany(child => FlattenPropertyTreeV6(child));
            return FSharpList<DevicePropertyV6>.Cons(property, ListModule.OfSeq(descendants));
        }
    }
}
