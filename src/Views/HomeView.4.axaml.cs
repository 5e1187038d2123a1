/*
 * Supplies HomeView with value converters and an items panel, each created by a static Build
 * method on its own nested class. Six builders return a BoolToBrushConverter holding two fixed
 * brushes, one for true and one for false. Two return a plain StringToBrushConverter or
 * FolderDisplayNameConverter. The last returns a WrapPanel. Nothing is shared: every call creates
 * a new object, and the serviceProvider argument is never read.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media.Immutable;
using Tanuki.Converters;

namespace Tanuki.Views
{
    public partial class HomeView : UserControl
    {
        private class ActiveModeBgBuilder
        {
            public static object Build(IServiceProvider serviceProvider)
            {
                // The uint given to ImmutableSolidColorBrush is ARGB, so its top byte is opacity.
                // Both brushes here are translucent, and the true brush (alpha 0x26) is more
                // opaque than the false one (0x08).
                return new BoolToBrushConverter
                {
                    TrueBrush = new ImmutableSolidColorBrush(0x264EC5E6u),
                    FalseBrush = new ImmutableSolidColorBrush(0x08FFFFFFu)
                };
            }
        }

        private class ActiveModeBorderBuilder
        {
            public static object Build(IServiceProvider serviceProvider)
            {
                return new BoolToBrushConverter
                {
                    TrueBrush = new ImmutableSolidColorBrush(0x404EC5E6u),
                    FalseBrush = new ImmutableSolidColorBrush(0x14FFFFFFu)
                };
            }
        }

        private class ActiveModeFgBuilder
        {
            public static object Build(IServiceProvider serviceProvider)
            {
                // The true brush has alpha 0xFF and is fully opaque. The false brush has alpha
                // 0x88, about half.
                return new BoolToBrushConverter
                {
                    TrueBrush = new ImmutableSolidColorBrush(0xFF4EC5E6u),
                    FalseBrush = new ImmutableSolidColorBrush(0x88FFFFFFu)
                };
            }
        }

        private class HexToBrushBuilder
        {
            public static object Build(IServiceProvider serviceProvider)
            {
                return new StringToBrushConverter();
            }
        }

        private class SelectedFolderBgBuilder
        {
            public static object Build(IServiceProvider serviceProvider)
            {
                // The false brush has alpha 0x00, so a false value draws no visible background.
                return new BoolToBrushConverter
                {
                    TrueBrush = new ImmutableSolidColorBrush(0x18FFFFFFu),
                    FalseBrush = new ImmutableSolidColorBrush(0x00FFFFFFu)
                };
            }
        }

        private class SelectedFolderBorderBuilder
        {
            public static object Build(IServiceProvider serviceProvider)
            {
                return new BoolToBrushConverter
                {
                    TrueBrush = new ImmutableSolidColorBrush(0x28FFFFFFu),
                    FalseBrush = new ImmutableSolidColorBrush(0x00FFFFFFu)
                };
            }
        }

        private class FolderDisplayNameBuilder
        {
            public static object Build(IServiceProvider serviceProvider)
            {
                return new FolderDisplayNameConverter();
            }
        }

        private class ItemsPanelBuilder
        {
            public static object Build(IServiceProvider serviceProvider)
            {
                // Fixed ItemWidth and ItemHeight give every cell the same 150 by 295 size. Items
                // wrap into a uniform grid whose column count depends on the width available.
                return new WrapPanel
                {
                    ItemWidth = 150d,
                    ItemHeight = 295d
                };
            }
        }
    }
}
