// Ids of the resources in Resources/, as aapt numbers them (drawables, ids, layouts, styles).
namespace CrewConnection.Droid
{
    public partial class Resource
    {
        public partial class Drawable
        {
            public const int device = 0x7f020000;
            public const int envelope = 0x7f020001;
            public const int icon = 0x7f020002;
            public const int Logo = 0x7f020003;
            public const int more = 0x7f020004;
            public const int PortraitBot = 0x7f020005;
            public const int satelliteDish = 0x7f020006;
            public const int timer = 0x7f020007;
            public const int White_Aqua = 0x7f020008;
        }

        public partial class Id
        {
            public const int notification_big_customLogout = 0x7f030000;
            public const int notification_big_refreshButton = 0x7f030001;
            public const int notification_freeDataUsageBar = 0x7f030002;
            public const int notification_freeDataUsageTextView = 0x7f030003;
            public const int notification_freeDataUsageTitle = 0x7f030004;
            public const int notification_purchaseDataUsageTextView = 0x7f030005;
            public const int notification_purchaseDataUsageTitle = 0x7f030006;
            public const int notification_purchasedDataUsageBar = 0x7f030007;
            public const int notification_small_autologout = 0x7f030008;
            public const int notification_small_InternetActivated = 0x7f030009;
            public const int notification_small_remainingTime = 0x7f03000a;
            public const int sliding_tabs = 0x7f03000b;
            public const int toolbar = 0x7f03000c;
        }

        public partial class Layout
        {
            public const int notification_big = 0x7f040000;
            public const int notification_small = 0x7f040001;
            public const int Tabs = 0x7f040002;
            public const int Toolbar = 0x7f040003;
        }

        public partial class Style
        {
            public const int MyTheme = 0x7f050000;
        }
    }
}
