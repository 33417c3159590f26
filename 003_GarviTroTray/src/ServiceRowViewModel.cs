/*
 * Holds the display data for one service row: a key, texts, badge brushes and three flags, as
 * plain settable properties with no logic. By default the row has a grey badge with black text and
 * a start label.
 */
using System.Windows.Media;

namespace GarviTro.Tray
{
    public class ServiceRowViewModel
    {
        public string LogicalKey { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public string StatusBadgeText { get; set; } = "";
        public Brush BadgeBg { get; set; } = Brushes.LightGray;
        public Brush BadgeFg { get; set; } = Brushes.Black;
        public string ActionButtonText { get; set; } = "▶️ Iniciar";
        public bool IsWatchdogEnabled { get; set; }
        public bool CanToggleWatchdog { get; set; }
        public bool CanStartOrRestart { get; set; }
    }
}
