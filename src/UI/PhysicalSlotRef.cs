/*
 * Holds a fixed record of one slot: the storage source and inventory it belongs to, its x and y
 * grid position, a linear index and the item it holds.
 */
using ChestLink.Storage;
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Core;
using Jotunn.GUI;
using Jotunn.Entities;
using Jotunn.Extensions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ChestLink.UI
{
    internal sealed class PhysicalSlotRef
    {
        internal ChestLink.Storage.StorageSource Source { get; }
        internal Inventory Inventory { get; }
        internal int X { get; }
        internal int Y { get; }
        internal int LinearIndex { get; }
        internal ItemDrop.ItemData Item { get; }

        /// <summary>
        /// Each argument is stored exactly as given, with no checks, so a null inventory or item,
        /// or a linear index that doesn't match x and y, is kept as is.
        /// </summary>
        internal PhysicalSlotRef(ChestLink.Storage.StorageSource source, Inventory inventory, int x, int y, int linearIndex, ItemDrop.ItemData item)
        {
            Source = source;
            Inventory = inventory;
            X = x;
            Y = y;
            LinearIndex = linearIndex;
            Item = item;
        }
    }
}
