/*
 * Declares the fixed, ordered navigation tree that NavRail.Build reads to create its headers and
 * buttons. It holds seven groups in display order, each with an array of items that pair a title
 * and glyph with the screen type to open. A group with a null Name gets no header, and its items
 * stay visible for good. The other six get a header, and ExpandedByDefault decides whether their
 * items start shown. The tree holds 23 items, and no screen type is listed twice.
 */
using System;
using BridaVio.Futures.App.Screens;

namespace BridaVio.Futures.App.Shell
{
    /// <summary>
    /// The grouped navigation tree. Reports and Help begin collapsed.
    /// </summary>
    public static class Navigation
    {
        /// <summary>One screen entry in the navigation tree.</summary>
        public sealed class Item
        {
            /// <summary>
            /// Becomes the button's Text.
            /// </summary>
            public string Title;
            /// <summary>
            /// Handed unchanged to NavigationButton.Glyph. Several items share the same glyph
            /// value, so it does not identify an item.
            /// </summary>
            public string Glyph;
            /// <summary>
            /// This is the value that NavigateRequested carries and that SetActive compares with
            /// ==. Listing a type under two items would light both of them at once.
            /// </summary>
            public Type ScreenType;

            /// <summary>
            /// Assigns t, g and s to Title, Glyph and ScreenType, in that order.
            /// </summary>
            public Item(string t, string g, Type s)
            {
                Title = t;
                Glyph = g;
                ScreenType = s;
            }
        }

        /// <summary>
        /// A navigation group; a null Name makes it ungrouped (no section header). Groups are
        /// collapsible and collapsed ones hide their entries while leaving the header.
        /// </summary>
        public sealed class Group
        {
            /// <summary>
            /// A null Name is what tells NavRail.Build to skip the header for this group.
            /// </summary>
            public string Name;
            /// <summary>
            /// Read in array order, which becomes the top-to-bottom order of the buttons under the
            /// header.
            /// </summary>
            public Item[] Items;
            /// <summary>
            /// Defaults to true, so a group starts expanded unless it sets this field. Only Reports
            /// and Help set it to false.
            /// </summary>
            public bool ExpandedByDefault = true;
        }

        /// <summary>The ordered, grouped navigation tree.</summary>
        public static readonly Group[] Groups = new Group[]
        {
            new Group
            {
                // With no header, the Dashboard item sits first and outside any group, so no
                // toggle can hide it.
                Name = null,
                Items = new[] { new Item("Dashboard", "\uE80F", typeof(DashboardScreen)) }
            },
            new Group
            {
                Name = "Trading",
                Items = new[]
                {
                    new Item("Futures Control", "\uE713", typeof(FuturesControlScreen)),
                    new Item("Signals", "\uE8AB", typeof(SignalsScreen)),
                    new Item("Executed Trades", "\uE8FD", typeof(ExecutedTradesScreen)),
                    new Item("Open Positions", "\uE9D9", typeof(OpenPositionsScreen)),
                    new Item("Manual Trade", "\uE8AB", typeof(ManualTradeScreen))
                }
            },
            new Group
            {
                Name = "Performance",
                Items = new[]
                {
                    new Item("Bot Performance", "\uE9D9", typeof(BotPerformanceScreen)),
                    new Item("Binance Performance", "\uE9D9", typeof(BinancePerformanceScreen)),
                    new Item("Performance Accounting", "\uE8A5", typeof(PerformanceAccountingScreen)),
                    new Item("Analytics", "\uE9D9", typeof(AnalyticsScreen))
                }
            },
            new Group
            {
                Name = "Portfolio",
                Items = new[]
                {
                    new Item("Assets", "\uE8B7", typeof(AssetsScreen)),
                    new Item("Portfolio Summary", "\uE8B7", typeof(PortfolioSummaryScreen))
                }
            },
            new Group
            {
                Name = "Reports",
                ExpandedByDefault = false,
                Items = new[]
                {
                    new Item("Performance Summary", "\uE8A5", typeof(PerformanceSummaryScreen)),
                    new Item("Signal Analysis", "\uE8A5", typeof(SignalAnalysisScreen)),
                    new Item("Trade History", "\uE8A5", typeof(TradeHistoryScreen))
                }
            },
            new Group
            {
                Name = "System",
                Items = new[]
                {
                    new Item("User Profile", "\uE77B", typeof(UserProfileScreen)),
                    new Item("Backup & Restore", "\uE896", typeof(BackupRestoreScreen)),
                    new Item("Logs", "\uE7C3", typeof(LogsScreen)),
                    new Item("Updates", "\uE777", typeof(UpdatesScreen))
                }
            },
            new Group
            {
                Name = "Help",
                ExpandedByDefault = false,
                Items = new[]
                {
                    new Item("Quick Start", "\uE897", typeof(QuickStartScreen)),
                    new Item("Signal Maintenance", "\uE897", typeof(SignalMaintenanceScreen)),
                    new Item("Invite a Friend", "\uE715", typeof(InviteFriendScreen)),
                    new Item("About", "\uE946", typeof(AboutScreen))
                }
            }
        };
    }
}
