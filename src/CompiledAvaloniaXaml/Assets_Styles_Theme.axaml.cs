#pragma warning disable 0105
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using System;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Transformation;

namespace CompiledAvaloniaXaml
{
    public partial class ThemeStyles
    {
        /// <summary>
        /// Adds every style to rootStyle in the order written and returns nothing. It removes and
        /// replaces nothing, so calling it twice on one collection appends a second copy of each
        /// style. Selectors in this method use exact type matches, class names and pseudo-classes.
        /// Where one control matches several styles of the same kind, the one added later supplies
        /// the value, which is why each :pointerover and :pressed block follows its base block.
        /// </summary>
        public static void Populate(global::System.IServiceProvider serviceProvider, global::Avalonia.Styling.Styles rootStyle) {
            // Every Add below goes straight into the caller's collection. Styles take effect on
            // whatever tree that collection is attached to.
            var styles = rootStyle;
            styles.Add(new global::Avalonia.Styling.Style {
                // OfType matches the Border type itself rather than subclasses, and Class adds the
                // requirement that glass-panel is among the control's Classes. A Border without
                // that class keeps its own defaults.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Border)).Class("glass-panel"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        // A DynamicResourceExtension resolves the key from the resource tree
                        // around the styled control and follows later changes to that resource.
                        // Replacing PanelBrush at runtime therefore repaints every matching panel
                        // without reapplying styles.
                        Property = global::Avalonia.Controls.Border.BackgroundProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("PanelBrush")
                    },
                    new global::Avalonia.Styling.Setter {
                        // Uses the same edge resource as topbar, so glass panels and the top bar
                        // share one outline colour.
                        Property = global::Avalonia.Controls.Border.BorderBrushProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("PanelEdgeBrush")
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Border.BorderThicknessProperty,
                        Value = new global::Avalonia.Thickness(1, 1, 1, 1)
                    },
                    new global::Avalonia.Styling.Setter {
                        // One 16 px radius for all four corners. Changing a single corner needs
                        // the four-argument form, which runs top-left, top-right, bottom-right,
                        // bottom-left.
                        Property = global::Avalonia.Controls.Border.CornerRadiusProperty,
                        Value = new global::Avalonia.CornerRadius(16, 16, 16, 16)
                    },
                    new global::Avalonia.Styling.Setter {
                        // The shadow string reads offset-x, offset-y, blur, spread, colour. Here
                        // it is 0 sideways, 30 down, 60 blur and spread -20. The negative spread
                        // shrinks the shadow by 20 px before blurring, so it shows mainly below
                        // the panel rather than as an even halo.
                        Property = global::Avalonia.Controls.Border.BoxShadowProperty,
                        Value = global::Avalonia.Media.BoxShadows.Parse("0 30 60 -20 #99000000")
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Shares the panel fill and edge resources with glass-panel but has a tighter 12
                // px radius and a fixed height. It sets no shadow, so the bar stays flat even when
                // it sits on a glass panel.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Border)).Class("topbar"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Border.BackgroundProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("PanelBrush")
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Border.BorderBrushProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("PanelEdgeBrush")
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Border.BorderThicknessProperty,
                        Value = new global::Avalonia.Thickness(1, 1, 1, 1)
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Border.CornerRadiusProperty,
                        Value = new global::Avalonia.CornerRadius(12, 12, 12, 12)
                    },
                    new global::Avalonia.Styling.Setter {
                        // A fixed height rather than a minimum. With 1 px borders top and bottom
                        // and zero vertical padding, content gets 38 − 1 − 1 = 36 px of height,
                        // and taller content is not given more room.
                        Property = global::Avalonia.Layout.Layoutable.HeightProperty,
                        Value = 38d
                    },
                    new global::Avalonia.Styling.Setter {
                        // Border takes Padding from Decorator, so the setter names the Decorator
                        // property. The vertical padding is zero so the whole 36 px inner height
                        // stays available, and only the sides are inset by 14 px.
                        Property = global::Avalonia.Controls.Decorator.PaddingProperty,
                        Value = new global::Avalonia.Thickness(14, 0, 14, 0)
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Sets family, weight and colour but no size, so a display TextBlock keeps
                // whatever FontSize it has locally or inherits. display-hero below fixes the size
                // as well.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.TextBlock)).Class("display"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.TextBlock.FontFamilyProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("DisplayFont")
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.TextBlock.FontWeightProperty,
                        Value = global::Avalonia.Media.FontWeight.Bold
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.TextBlock.ForegroundProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("InkBrush")
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // A separate class rather than a modifier of display. A TextBlock carrying both
                // classes gets ExtraBold and 36 from this later style, because where both set the
                // same property the later one wins.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.TextBlock)).Class("display-hero"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.TextBlock.FontFamilyProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("DisplayFont")
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.TextBlock.FontWeightProperty,
                        Value = global::Avalonia.Media.FontWeight.ExtraBold
                    },
                    new global::Avalonia.Styling.Setter {
                        // A 36 px font on TextBlocks with this class, whatever the parent's
                        // FontSize.
                        Property = global::Avalonia.Controls.TextBlock.FontSizeProperty,
                        Value = 36d
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.TextBlock.ForegroundProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("InkBrush")
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // mono and mono-tag set the same family and brush and differ only in size, 11
                // against 10. Changing the shared look means editing both blocks.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.TextBlock)).Class("mono"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.TextBlock.FontFamilyProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MonoFont")
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.TextBlock.FontSizeProperty,
                        Value = 11d
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.TextBlock.ForegroundProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("InkFaintBrush")
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // One point smaller than mono, for short labels set in the monospace family.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.TextBlock)).Class("mono-tag"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.TextBlock.FontFamilyProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MonoFont")
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.TextBlock.FontSizeProperty,
                        Value = 10d
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.TextBlock.ForegroundProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("InkFaintBrush")
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Running text: body family at 13 px in the dimmer ink brush, so it reads quieter
                // than display text in InkBrush.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.TextBlock)).Class("body"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.TextBlock.FontFamilyProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("BodyFont")
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.TextBlock.FontSizeProperty,
                        Value = 13d
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.TextBlock.ForegroundProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("InkDimBrush")
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Primary action button. The resting block sets colours, padding, shape and a
                // resting scale. The blocks after it add a shadow transition on the template
                // presenter, then hover and press changes to scale and shadow.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)).Class("btn-primary"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        // The background comes from a resource named AccentGradient. Any brush
                        // type stored under that key, gradient or solid, is applied as is.
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AccentGradient")
                    },
                    new global::Avalonia.Styling.Setter {
                        // A fixed packed colour rather than a resource, so the label colour does
                        // not follow resource changes. The hover block repeats the same value on
                        // the presenter.
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,
                        Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4278782479)
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.FontWeightProperty,
                        Value = global::Avalonia.Media.FontWeight.Bold
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.FontFamilyProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("BodyFont")
                    },
                    new global::Avalonia.Styling.Setter {
                        // Thickness runs left, top, right, bottom: 18 px on each side and 10 px
                        // above and below the label.
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty,
                        Value = new global::Avalonia.Thickness(18, 10, 18, 10)
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty,
                        Value = new global::Avalonia.CornerRadius(10, 10, 10, 10)
                    },
                    new global::Avalonia.Styling.Setter {
                        // Zero thickness, so no outline is drawn around the accent fill.
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty,
                        Value = new global::Avalonia.Thickness(0, 0, 0, 0)
                    },
                    new global::Avalonia.Styling.Setter {
                        // Relative 0.5, 0.5 puts the transform origin at the centre, so the hover
                        // and press scales below grow and shrink evenly on every side instead of
                        // from one corner.
                        Property = global::Avalonia.Visual.RenderTransformOriginProperty,
                        Value = new global::Avalonia.RelativePoint(0.5, 0.5, global::Avalonia.RelativeUnit.Relative)
                    },
                    new global::Avalonia.Styling.Setter {
                        // TransformConverter parses the CSS-like text into transform operations.
                        // Setting an explicit resting scale of 1.0 gives the transition below a
                        // defined value to animate from and back to when hover or press ends.
                        Property = global::Avalonia.Visual.RenderTransformProperty,
                        Value = (global::Avalonia.Media.ITransform?)new global::Avalonia.Media.TransformConverter().ConvertFrom(null, global::System.Globalization.CultureInfo.InvariantCulture, "scale(1.0)")
                    },
                    new global::Avalonia.Styling.Setter {
                        // A transition runs whenever RenderTransform changes on this button, both
                        // entering and leaving hover or press. 1,400,000 ticks is 140 ms at 10,000
                        // ticks per millisecond. CubicEaseOut makes most of the change happen
                        // early and then settle.
                        Property = global::Avalonia.Animation.Animatable.TransitionsProperty,
                        Value = new global::Avalonia.Animation.Transitions {
                            new global::Avalonia.Animation.TransformOperationsTransition {
                                Property = global::Avalonia.Visual.RenderTransformProperty,
                                Duration = global::System.TimeSpan.FromTicks(1400000),
                                Easing = global::Avalonia.Animation.Easings.Easing.Parse("CubicEaseOut")
                            }
                        }
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Template() crosses into the Button's control template. Name restricts the match
                // to the presenter called PART_ContentPresenter, which is where the shadow values
                // below are set.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)).Class("btn-primary").Template().OfType(typeof(global::Avalonia.Controls.Presenters.ContentPresenter)).Name("PART_ContentPresenter"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Animation.Animatable.TransitionsProperty,
                        Value = new global::Avalonia.Animation.Transitions {
                            // Shadow changes on the presenter blend over the same 140 ms as the
                            // scale. No easing is given, so the shadow change is linear while the
                            // scale uses CubicEaseOut.
                            new global::Avalonia.Animation.BoxShadowsTransition {
                                Property = global::Avalonia.Controls.Presenters.ContentPresenter.BoxShadowProperty,
                                Duration = global::System.TimeSpan.FromTicks(1400000)
                            }
                        }
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // :pointerover is a pseudo-class that the control sets while the pointer is over
                // it. This block applies only for that time.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)).Class("btn-primary").Class(":pointerover"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        // A render transform changes drawing, not layout. At 1.03 a 100 px wide
                        // button is drawn 103 px wide, 1.5 px past each side, and neighbours do
                        // not move.
                        Property = global::Avalonia.Visual.RenderTransformProperty,
                        Value = (global::Avalonia.Media.ITransform?)new global::Avalonia.Media.TransformConverter().ConvertFrom(null, global::System.Globalization.CultureInfo.InvariantCulture, "scale(1.03)")
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Unlike the presenter selector above, this one has no Name, so it matches every
                // ContentPresenter inside the Button's template.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)).Class("btn-primary").Class(":pointerover").Template().OfType(typeof(global::Avalonia.Controls.Presenters.ContentPresenter)),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        // Repeats the resting gradient on the presenter while hovered, so the face
                        // keeps its accent fill and only the scale and shadow visibly change.
                        Property = global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AccentGradient")
                    },
                    new global::Avalonia.Styling.Setter {
                        // ContentPresenter exposes Foreground through TextElement, so the setter
                        // names the TextElement property. The value is the same fixed brush as the
                        // resting label colour.
                        Property = global::Avalonia.Controls.Documents.TextElement.ForegroundProperty,
                        Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4278782479)
                    },
                    new global::Avalonia.Styling.Setter {
                        // 9 px down, 28 blur, and a -6 spread that tucks the shadow under the
                        // button. The 140 ms BoxShadowsTransition on the presenter fades this in
                        // and out.
                        Property = global::Avalonia.Controls.Presenters.ContentPresenter.BoxShadowProperty,
                        Value = global::Avalonia.Media.BoxShadows.Parse("0 9 28 -6 #734ec5e6")
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // :pressed is normally set while the pointer is also over the button, so both this
                // block and the hover block match together. This block comes later, so its scale
                // is the one used.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)).Class("btn-primary").Class(":pressed"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        // 0.97 shrinks a 100 px button to 97 px, 1.5 px in from each side. While
                        // pressing, the 140 ms transition runs from the hover scale of 1.03 down
                        // to 0.97.
                        Property = global::Avalonia.Visual.RenderTransformProperty,
                        Value = (global::Avalonia.Media.ITransform?)new global::Avalonia.Media.TransformConverter().ConvertFrom(null, global::System.Globalization.CultureInfo.InvariantCulture, "scale(0.97)")
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Added after the hover presenter block, so while pressed this smaller, closer
                // shadow, 4 down, 12 blur, -4 spread, replaces the hover shadow.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)).Class("btn-primary").Class(":pressed").Template().OfType(typeof(global::Avalonia.Controls.Presenters.ContentPresenter)),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Presenters.ContentPresenter.BoxShadowProperty,
                        Value = global::Avalonia.Media.BoxShadows.Parse("0 4 12 -4 #5A4ec5e6")
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Neon outline button. It combines a looping opacity flicker on the whole Button
                // with font and scale setters here. Its fill, outline and glow are drawn on the
                // template presenter by the blocks that follow.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)).Class("btn-neon"),
                Animations = {
                    new global::Avalonia.Animation.Animation {
                        // 45,000,000 ticks is 4.5 s per cycle, so every cue percentage below maps
                        // to time as a fraction of 4.5 s.
                        Duration = global::System.TimeSpan.FromTicks(45000000),
                        IterationCount = IterationCount.Parse("Infinite"),
                        Children = {
                            new global::Avalonia.Animation.KeyFrame {
                                // Values between key frames are interpolated linearly by default.
                                // Each cue below is a point the opacity moves toward, not an
                                // instant jump.
                                Cue = Cue.Parse("0%", global::System.Globalization.CultureInfo.InvariantCulture),
                                Setters = {
                                    new Setter {
                                        Property = Visual.OpacityProperty,
                                        Value = 1.0
                                    }
                                }
                            },
                            new global::Avalonia.Animation.KeyFrame {
                                // 2% of 4.5 s is 90 ms, so opacity slides from 1.0 to 0.45 over
                                // the first 90 ms.
                                Cue = Cue.Parse("2%", global::System.Globalization.CultureInfo.InvariantCulture),
                                Setters = {
                                    new Setter {
                                        Property = Visual.OpacityProperty,
                                        Value = 0.45
                                    }
                                }
                            },
                            new global::Avalonia.Animation.KeyFrame {
                                // 4% is 180 ms: back to full opacity 90 ms after the first dip.
                                Cue = Cue.Parse("4%", global::System.Globalization.CultureInfo.InvariantCulture),
                                Setters = {
                                    new Setter {
                                        Property = Visual.OpacityProperty,
                                        Value = 1.0
                                    }
                                }
                            },
                            new global::Avalonia.Animation.KeyFrame {
                                // 6% is 270 ms: a smaller dip to 0.7, rising again to 1.0 by the
                                // next frame at 360 ms.
                                Cue = Cue.Parse("6%", global::System.Globalization.CultureInfo.InvariantCulture),
                                Setters = {
                                    new Setter {
                                        Property = Visual.OpacityProperty,
                                        Value = 0.7
                                    }
                                }
                            },
                            new global::Avalonia.Animation.KeyFrame {
                                Cue = Cue.Parse("8%", global::System.Globalization.CultureInfo.InvariantCulture),
                                Setters = {
                                    new Setter {
                                        Property = Visual.OpacityProperty,
                                        Value = 1.0
                                    }
                                }
                            },
                            new global::Avalonia.Animation.KeyFrame {
                                // 9% is 405 ms, only 45 ms after the 8% frame, so this is the
                                // sharpest fall of the cycle: 0.65 of opacity lost in 45 ms.
                                Cue = Cue.Parse("9%", global::System.Globalization.CultureInfo.InvariantCulture),
                                Setters = {
                                    new Setter {
                                        Property = Visual.OpacityProperty,
                                        Value = 0.35
                                    }
                                }
                            },
                            new global::Avalonia.Animation.KeyFrame {
                                // 11% is 495 ms: full opacity again after a 90 ms rise, which ends
                                // the opening burst of flickers.
                                Cue = Cue.Parse("11%", global::System.Globalization.CultureInfo.InvariantCulture),
                                Setters = {
                                    new Setter {
                                        Property = Visual.OpacityProperty,
                                        Value = 1.0
                                    }
                                }
                            },
                            new global::Avalonia.Animation.KeyFrame {
                                // 55% is 2.475 s. Repeating 1.0 here holds the button steady from
                                // 495 ms to 2.475 s. Without this frame, opacity would drift
                                // linearly toward the 0.6 at 57% across that whole stretch.
                                Cue = Cue.Parse("55%", global::System.Globalization.CultureInfo.InvariantCulture),
                                Setters = {
                                    new Setter {
                                        Property = Visual.OpacityProperty,
                                        Value = 1.0
                                    }
                                }
                            },
                            new global::Avalonia.Animation.KeyFrame {
                                // 57% is 2.565 s: a single dip to 0.6 in the middle of the cycle.
                                Cue = Cue.Parse("57%", global::System.Globalization.CultureInfo.InvariantCulture),
                                Setters = {
                                    new Setter {
                                        Property = Visual.OpacityProperty,
                                        Value = 0.6
                                    }
                                }
                            },
                            new global::Avalonia.Animation.KeyFrame {
                                // 59% is 2.655 s: recovered after 90 ms, and steady from here on.
                                Cue = Cue.Parse("59%", global::System.Globalization.CultureInfo.InvariantCulture),
                                Setters = {
                                    new Setter {
                                        Property = Visual.OpacityProperty,
                                        Value = 1.0
                                    }
                                }
                            },
                            new global::Avalonia.Animation.KeyFrame {
                                // The end frame matches the 0% frame at 1.0, so the loop restarts
                                // without a jump. Opacity holds at full for the last 4.5 − 2.655 =
                                // 1.845 s of each cycle.
                                Cue = Cue.Parse("100%", global::System.Globalization.CultureInfo.InvariantCulture),
                                Setters = {
                                    new Setter {
                                        Property = Visual.OpacityProperty,
                                        Value = 1.0
                                    }
                                }
                            }
                        }
                    }
                },
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        // Text colour comes from the NeonInkBrush resource while at rest. The
                        // hover block below replaces it with a fixed brush.
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("NeonInkBrush")
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.FontWeightProperty,
                        Value = global::Avalonia.Media.FontWeight.Bold
                    },
                    new global::Avalonia.Styling.Setter {
                        // The monospace family from MonoFont, at a fixed 13 px size.
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.FontFamilyProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MonoFont")
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty,
                        Value = 13d
                    },
                    new global::Avalonia.Styling.Setter {
                        // 20 px on each side and 11 px above and below, slightly more than
                        // btn-primary's 18 and 10.
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty,
                        Value = new global::Avalonia.Thickness(20, 11, 20, 11)
                    },
                    new global::Avalonia.Styling.Setter {
                        // Centres the label horizontally when the button is wider than its
                        // content, for example when a parent stretches it.
                        Property = global::Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty,
                        Value = global::Avalonia.Layout.HorizontalAlignment.Center
                    },
                    new global::Avalonia.Styling.Setter {
                        // Centre origin, so the 1.05 hover and 0.97 press scales grow and shrink
                        // evenly around the middle of the button.
                        Property = global::Avalonia.Visual.RenderTransformOriginProperty,
                        Value = new global::Avalonia.RelativePoint(0.5, 0.5, global::Avalonia.RelativeUnit.Relative)
                    },
                    new global::Avalonia.Styling.Setter {
                        // Explicit resting scale for the transition to animate from and back to,
                        // as on btn-primary.
                        Property = global::Avalonia.Visual.RenderTransformProperty,
                        Value = (global::Avalonia.Media.ITransform?)new global::Avalonia.Media.TransformConverter().ConvertFrom(null, global::System.Globalization.CultureInfo.InvariantCulture, "scale(1.0)")
                    },
                    new global::Avalonia.Styling.Setter {
                        // 1,600,000 ticks is 160 ms, 20 ms longer than the primary button's scale
                        // transition, with the same CubicEaseOut curve.
                        Property = global::Avalonia.Animation.Animatable.TransitionsProperty,
                        Value = new global::Avalonia.Animation.Transitions {
                            new global::Avalonia.Animation.TransformOperationsTransition {
                                Property = global::Avalonia.Visual.RenderTransformProperty,
                                Duration = global::System.TimeSpan.FromTicks(1600000),
                                Easing = global::Avalonia.Animation.Easings.Easing.Parse("CubicEaseOut")
                            }
                        }
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // The fill, outline and glow are set on the named template presenter rather than
                // on the Button, so they land on the presenter itself.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)).Class("btn-neon").Template().OfType(typeof(global::Avalonia.Controls.Presenters.ContentPresenter)).Name("PART_ContentPresenter"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        // The fill comes from the NeonFillBrush resource. The hover block swaps it
                        // for NeonFillHoverBrush on the same presenter.
                        Property = global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("NeonFillBrush")
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("NeonCyanBrush")
                    },
                    new global::Avalonia.Styling.Setter {
                        // A fractional 1.6 px outline on all four sides.
                        Property = global::Avalonia.Controls.Presenters.ContentPresenter.BorderThicknessProperty,
                        Value = new global::Avalonia.Thickness(1.6, 1.6, 1.6, 1.6)
                    },
                    new global::Avalonia.Styling.Setter {
                        // Zero radius gives square corners, unlike the rounded primary, ghost and
                        // close buttons.
                        Property = global::Avalonia.Controls.Presenters.ContentPresenter.CornerRadiusProperty,
                        Value = new global::Avalonia.CornerRadius(0, 0, 0, 0)
                    },
                    new global::Avalonia.Styling.Setter {
                        // A comma-separated list stacks several shadows. Two outer glows with no
                        // offset or spread, blurs 11 and 26, surround the presenter evenly. The
                        // inset entry draws a 10 px glow inside the border.
                        Property = global::Avalonia.Controls.Presenters.ContentPresenter.BoxShadowProperty,
                        Value = global::Avalonia.Media.BoxShadows.Parse("0 0 11 0 #AA5fe0e0, 0 0 26 0 #555fe0e0, inset 0 0 10 0 #335fe0e0")
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // The same named presenter, but only while the Button is hovered. Here the
                // pseudo-class sits on the Button before crossing into the template.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)).Class("btn-neon").Class(":pointerover").Template().OfType(typeof(global::Avalonia.Controls.Presenters.ContentPresenter)).Name("PART_ContentPresenter"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("NeonFillHoverBrush")
                    },
                    new global::Avalonia.Styling.Setter {
                        // A fixed packed colour replaces the NeonCyanBrush resource outline while
                        // hovered. It does not follow resource changes.
                        Property = global::Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty,
                        Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4284473568)
                    },
                    new global::Avalonia.Styling.Setter {
                        // The same three-shadow layout as at rest with larger blurs, 11 to 16, 26
                        // to 38 and inset 10 to 14, so the glow widens on hover.
                        Property = global::Avalonia.Controls.Presenters.ContentPresenter.BoxShadowProperty,
                        Value = global::Avalonia.Media.BoxShadows.Parse("0 0 16 0 #CC5fe0e0, 0 0 38 0 #885fe0e0, inset 0 0 14 0 #555fe0e0")
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Hover changes on the Button itself: scale and text colour. The fill and glow
                // changes live in the presenter block just above.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)).Class("btn-neon").Class(":pointerover"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        // 1.05 grows a 100 px button to 105 px drawn width, 2.5 px past each side,
                        // without moving neighbours.
                        Property = global::Avalonia.Visual.RenderTransformProperty,
                        Value = (global::Avalonia.Media.ITransform?)new global::Avalonia.Media.TransformConverter().ConvertFrom(null, global::System.Globalization.CultureInfo.InvariantCulture, "scale(1.05)")
                    },
                    new global::Avalonia.Styling.Setter {
                        // uint.MaxValue sets every channel of the packed colour to its maximum. It
                        // replaces NeonInkBrush only while hovered.
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,
                        Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(uint.MaxValue)
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Added after the hover block, so pressing while hovered uses 0.97 instead of
                // 1.05. The 160 ms transition runs between the two scales.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)).Class("btn-neon").Class(":pressed"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Visual.RenderTransformProperty,
                        Value = (global::Avalonia.Media.ITransform?)new global::Avalonia.Media.TransformConverter().ConvertFrom(null, global::System.Globalization.CultureInfo.InvariantCulture, "scale(0.97)")
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Banner container with a fixed background colour, an outline from the
                // NeonMagentaBrush resource, and an even glow.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Border)).Class("lock-banner"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        // A fixed packed colour written inline, so the banner fill does not follow
                        // resource changes.
                        Property = global::Avalonia.Controls.Border.BackgroundProperty,
                        Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(577403120)
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Border.BorderBrushProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("NeonMagentaBrush")
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Border.BorderThicknessProperty,
                        Value = new global::Avalonia.Thickness(1, 1, 1, 1)
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Border.CornerRadiusProperty,
                        Value = new global::Avalonia.CornerRadius(10, 10, 10, 10)
                    },
                    new global::Avalonia.Styling.Setter {
                        // Padding is 14 px on the sides and 10 px above and below the banner's
                        // content.
                        Property = global::Avalonia.Controls.Decorator.PaddingProperty,
                        Value = new global::Avalonia.Thickness(14, 10, 14, 10)
                    },
                    new global::Avalonia.Styling.Setter {
                        // No offset and no spread, so the 14 px blur spreads evenly around all
                        // four edges.
                        Property = global::Avalonia.Controls.Border.BoxShadowProperty,
                        Value = global::Avalonia.Media.BoxShadows.Parse("0 0 14 0 #446a78f0")
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Highlight container that pulses its opacity in a slow loop while it carries the
                // plus-hero class.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Border)).Class("plus-hero"),
                Animations = {
                    new global::Avalonia.Animation.Animation {
                        // 24,000,000 ticks is 2.4 s per cycle.
                        Duration = global::System.TimeSpan.FromTicks(24000000),
                        IterationCount = IterationCount.Parse("Infinite"),
                        Children = {
                            new global::Avalonia.Animation.KeyFrame {
                                Cue = Cue.Parse("0%", global::System.Globalization.CultureInfo.InvariantCulture),
                                Setters = {
                                    new Setter {
                                        Property = Visual.OpacityProperty,
                                        Value = 0.86
                                    }
                                }
                            },
                            new global::Avalonia.Animation.KeyFrame {
                                // 50% is 1.2 s. Opacity rises linearly from 0.86 to 1.0 over the
                                // first 1.2 s, then falls back over the next 1.2 s.
                                Cue = Cue.Parse("50%", global::System.Globalization.CultureInfo.InvariantCulture),
                                Setters = {
                                    new Setter {
                                        Property = Visual.OpacityProperty,
                                        Value = 1.0
                                    }
                                }
                            },
                            new global::Avalonia.Animation.KeyFrame {
                                // Matches the 0% value, so each cycle ends where the next one
                                // begins and the pulse has no visible jump.
                                Cue = Cue.Parse("100%", global::System.Globalization.CultureInfo.InvariantCulture),
                                Setters = {
                                    new Setter {
                                        Property = Visual.OpacityProperty,
                                        Value = 0.86
                                    }
                                }
                            }
                        }
                    }
                },
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        // A fixed packed fill colour, not a resource.
                        Property = global::Avalonia.Controls.Border.BackgroundProperty,
                        Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(442491104)
                    },
                    new global::Avalonia.Styling.Setter {
                        // The outline uses the same NeonCyanBrush resource as the btn-neon
                        // presenter.
                        Property = global::Avalonia.Controls.Border.BorderBrushProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("NeonCyanBrush")
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Border.BorderThicknessProperty,
                        Value = new global::Avalonia.Thickness(1, 1, 1, 1)
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Border.CornerRadiusProperty,
                        Value = new global::Avalonia.CornerRadius(10, 10, 10, 10)
                    },
                    new global::Avalonia.Styling.Setter {
                        // Padding is 14 px on the sides and 12 px above and below the content.
                        Property = global::Avalonia.Controls.Decorator.PaddingProperty,
                        Value = new global::Avalonia.Thickness(14, 12, 14, 12)
                    },
                    new global::Avalonia.Styling.Setter {
                        // An even 18 px glow with no offset or spread, slightly wider than
                        // lock-banner's 14.
                        Property = global::Avalonia.Controls.Border.BoxShadowProperty,
                        Value = global::Avalonia.Media.BoxShadows.Parse("0 0 18 0 #555fe0e0")
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Small close button. It has fixed resting colours, a centre-origin scale
                // transition on the Button, and a background transition on its template presenter.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)).Class("reader-close"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        // Fixed packed colours for the resting fill and outline. The hover blocks
                        // replace the outline with the AccentBrush resource and the presenter fill
                        // with another fixed colour.
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                        Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(268435455)
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty,
                        Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(609142246)
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty,
                        Value = new global::Avalonia.Thickness(1, 1, 1, 1)
                    },
                    new global::Avalonia.Styling.Setter {
                        // A 9 px radius, a little tighter than the 10 px on the primary and ghost
                        // buttons.
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty,
                        Value = new global::Avalonia.CornerRadius(9, 9, 9, 9)
                    },
                    new global::Avalonia.Styling.Setter {
                        // Padding is 12 px on the sides and 7 px above and below the content.
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty,
                        Value = new global::Avalonia.Thickness(12, 7, 12, 7)
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Visual.RenderTransformOriginProperty,
                        Value = new global::Avalonia.RelativePoint(0.5, 0.5, global::Avalonia.RelativeUnit.Relative)
                    },
                    new global::Avalonia.Styling.Setter {
                        // Resting scale of 1.0 so the transition has a defined start for hover at
                        // 1.04 and press at 0.97.
                        Property = global::Avalonia.Visual.RenderTransformProperty,
                        Value = (global::Avalonia.Media.ITransform?)new global::Avalonia.Media.TransformConverter().ConvertFrom(null, global::System.Globalization.CultureInfo.InvariantCulture, "scale(1.0)")
                    },
                    new global::Avalonia.Styling.Setter {
                        // 140 ms with CubicEaseOut, the same timing as btn-primary.
                        Property = global::Avalonia.Animation.Animatable.TransitionsProperty,
                        Value = new global::Avalonia.Animation.Transitions {
                            new global::Avalonia.Animation.TransformOperationsTransition {
                                Property = global::Avalonia.Visual.RenderTransformProperty,
                                Duration = global::System.TimeSpan.FromTicks(1400000),
                                Easing = global::Avalonia.Animation.Easings.Easing.Parse("CubicEaseOut")
                            }
                        }
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Transitions are set per element. This one sits on the presenter because the
                // hover fill below is also set on the presenter, so that is where the change needs
                // to be blended.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)).Class("reader-close").Template().OfType(typeof(global::Avalonia.Controls.Presenters.ContentPresenter)).Name("PART_ContentPresenter"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Animation.Animatable.TransitionsProperty,
                        Value = new global::Avalonia.Animation.Transitions {
                            // A BrushTransition fades between the resting and hover presenter
                            // backgrounds over 1,600,000 ticks, which is 160 ms.
                            new global::Avalonia.Animation.BrushTransition {
                                Property = global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty,
                                Duration = global::System.TimeSpan.FromTicks(1600000)
                            }
                        }
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Hover changes on the Button itself. It grows to 1.04, so a 100 px button is
                // drawn 104 px wide, and its outline switches to the accent resource.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)).Class("reader-close").Class(":pointerover"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Visual.RenderTransformProperty,
                        Value = (global::Avalonia.Media.ITransform?)new global::Avalonia.Media.TransformConverter().ConvertFrom(null, global::System.Globalization.CultureInfo.InvariantCulture, "scale(1.04)")
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AccentBrush")
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Has no Name, so it matches every ContentPresenter in the template, including the
                // named one that carries the BrushTransition.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)).Class("reader-close").Class(":pointerover").Template().OfType(typeof(global::Avalonia.Controls.Presenters.ContentPresenter)),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        // The hover fill, reached through the 160 ms BrushTransition above.
                        Property = global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty,
                        Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(776914406)
                    },
                    new global::Avalonia.Styling.Setter {
                        // 4 down, 16 blur and a -4 spread, a soft shadow under the hovered close
                        // button.
                        Property = global::Avalonia.Controls.Presenters.ContentPresenter.BoxShadowProperty,
                        Value = global::Avalonia.Media.BoxShadows.Parse("0 4 16 -4 #664ec5e6")
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Added after the hover block, so while pressed the 0.97 scale replaces 1.04, and
                // the transition runs between them.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)).Class("reader-close").Class(":pressed"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Visual.RenderTransformProperty,
                        Value = (global::Avalonia.Media.ITransform?)new global::Avalonia.Media.TransformConverter().ConvertFrom(null, global::System.Globalization.CultureInfo.InvariantCulture, "scale(0.97)")
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Low-emphasis button. It has a fixed translucent-style fill, ink text and a
                // strong edge resource. It has no scale or transitions, so hovering changes only
                // the presenter fill.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)).Class("btn-ghost"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                        Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(352321535)
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("InkBrush")
                    },
                    new global::Avalonia.Styling.Setter {
                        // The outline comes from the PanelEdgeStrongBrush resource, which dock-btn
                        // hover and ContextMenu also use.
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("PanelEdgeStrongBrush")
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty,
                        Value = new global::Avalonia.Thickness(1, 1, 1, 1)
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.FontFamilyProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("BodyFont")
                    },
                    new global::Avalonia.Styling.Setter {
                        // Padding is 14 px on the sides and 8 px above and below, smaller than
                        // btn-primary.
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty,
                        Value = new global::Avalonia.Thickness(14, 8, 14, 8)
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty,
                        Value = new global::Avalonia.CornerRadius(10, 10, 10, 10)
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Has no Name, so every ContentPresenter in the ghost button's template gets the
                // hover fill.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)).Class("btn-ghost").Class(":pointerover").Template().OfType(typeof(global::Avalonia.Controls.Presenters.ContentPresenter)),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty,
                        Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(587202559)
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Square dock button, fixed at 50 × 50. With zero padding and a 1 px border,
                // content gets 48 × 48 px and is centred in both directions.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)).Class("dock-btn"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Layout.Layoutable.WidthProperty,
                        Value = 50d
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Layout.Layoutable.HeightProperty,
                        Value = 50d
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty,
                        Value = new global::Avalonia.Thickness(0, 0, 0, 0)
                    },
                    new global::Avalonia.Styling.Setter {
                        // Fixed packed colours for the resting fill and outline. The hover and
                        // active blocks replace them.
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                        Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(184549375)
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty,
                        Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215)
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty,
                        Value = new global::Avalonia.Thickness(1, 1, 1, 1)
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty,
                        Value = new global::Avalonia.CornerRadius(12, 12, 12, 12)
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("InkDimBrush")
                    },
                    new global::Avalonia.Styling.Setter {
                        // The two content alignments centre an icon within the 48 × 48 inner area.
                        Property = global::Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty,
                        Value = global::Avalonia.Layout.HorizontalAlignment.Center
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.ContentControl.VerticalContentAlignmentProperty,
                        Value = global::Avalonia.Layout.VerticalAlignment.Center
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Has no Name, so it applies to every ContentPresenter in the template. Zero
                // padding and stretch alignment make the presenter fill the whole button, so its
                // fill and outline cover all 50 × 50 and centring is measured against the full
                // box.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)).Class("dock-btn").Template().OfType(typeof(global::Avalonia.Controls.Presenters.ContentPresenter)),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Presenters.ContentPresenter.PaddingProperty,
                        Value = new global::Avalonia.Thickness(0, 0, 0, 0)
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty,
                        Value = global::Avalonia.Layout.HorizontalAlignment.Stretch
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty,
                        Value = global::Avalonia.Layout.VerticalAlignment.Stretch
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Hover fill and outline set on the presenter. The fill value is the same packed
                // colour as btn-ghost's resting fill.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)).Class("dock-btn").Class(":pointerover").Template().OfType(typeof(global::Avalonia.Controls.Presenters.ContentPresenter)),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty,
                        Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(352321535)
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("PanelEdgeStrongBrush")
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // active is an ordinary class, not a pseudo-class. It applies only while something
                // adds active to the button's Classes, and stops when that class is removed.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)).Class("dock-btn").Class("active"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        // The active fill and accent outline are set on the Button rather than on
                        // the presenter, while the hover block above sets the presenter directly.
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                        Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(1078904294)
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AccentBrush")
                    },
                    new global::Avalonia.Styling.Setter {
                        // The icon or text takes the accent colour, so the active button is marked
                        // by both its outline and its content.
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AccentBrush")
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Matches every ContextMenu, with no class needed. It sets the panel fill, a
                // strong edge, a 12 px radius and a 4 px inner gutter.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.ContextMenu)),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("PanelStrongBrush")
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("PanelEdgeStrongBrush")
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty,
                        Value = new global::Avalonia.Thickness(1, 1, 1, 1)
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty,
                        Value = new global::Avalonia.CornerRadius(12, 12, 12, 12)
                    },
                    new global::Avalonia.Styling.Setter {
                        // 4 px on all sides between the menu's edge and its items, so hover
                        // highlights sit inset from the rounded border.
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty,
                        Value = new global::Avalonia.Thickness(4, 4, 4, 4)
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Descendant() matches any MenuItem anywhere below a ContextMenu, not only direct
                // children. MenuItems outside a ContextMenu are unaffected.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.ContextMenu)).Descendant().OfType(typeof(global::Avalonia.Controls.MenuItem)),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("InkBrush")
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.FontFamilyProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("BodyFont")
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty,
                        Value = 12d
                    },
                    new global::Avalonia.Styling.Setter {
                        // Gives each item's highlight an 8 px radius, which fits inside the menu's
                        // 12 px outer radius and 4 px gutter.
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty,
                        Value = new global::Avalonia.CornerRadius(8, 8, 8, 8)
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty,
                        Value = new global::Avalonia.Thickness(10, 6, 10, 6)
                    },
                    new global::Avalonia.Styling.Setter {
                        // One pixel above and one below each item. Neighbouring margins add,
                        // leaving 2 px between items.
                        Property = global::Avalonia.Layout.Layoutable.MarginProperty,
                        Value = new global::Avalonia.Thickness(0, 1, 0, 1)
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Hover highlight drawn on the Border named PART_LayoutRoot inside each MenuItem's
                // template. It applies only while that item is hovered and only inside a
                // ContextMenu.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.ContextMenu)).Descendant().OfType(typeof(global::Avalonia.Controls.MenuItem)).Class(":pointerover").Template().OfType(typeof(global::Avalonia.Controls.Border)).Name("PART_LayoutRoot"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Border.BackgroundProperty,
                        Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(419430399)
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // The separator is drawn as a 1 px tall fill using the panel edge resource. With
                // the 4 px top and bottom margins it takes 1 + 4 + 4 = 9 px of height, and the 8
                // px side margins inset the line from the menu edges.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.ContextMenu)).Descendant().OfType(typeof(global::Avalonia.Controls.Separator)),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("PanelEdgeBrush")
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Layout.Layoutable.MarginProperty,
                        Value = new global::Avalonia.Thickness(8, 4, 8, 4)
                    },
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Layout.Layoutable.HeightProperty,
                        Value = 1d
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Matches a MenuItem with the danger class anywhere, not only inside a
                // ContextMenu. Inside a ContextMenu both this block and the InkBrush block match,
                // and this later one supplies the text colour.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.MenuItem)).Class("danger"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("DangerBrush")
                    }
                }
            });
            styles.Add(new global::Avalonia.Styling.Style {
                // Added after the general ContextMenu hover block, so a hovered danger item inside
                // a ContextMenu gets this fixed fill on PART_LayoutRoot instead of the plain hover
                // fill.
                Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.MenuItem)).Class("danger").Class(":pointerover").Template().OfType(typeof(global::Avalonia.Controls.Border)).Name("PART_LayoutRoot"),
                Setters = {
                    new global::Avalonia.Styling.Setter {
                        Property = global::Avalonia.Controls.Border.BackgroundProperty,
                        Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(418146922)
                    }
                }
            });
        }
    }
}
