/*
 * Holds the state a progress screen binds to: an overall percentage with its text form, a current
 * action line, a headline and an ordered list of phases whose statuses callers update by index.
 * SetupInstallPhases or SetupUninstallPhases must run first to fill the list. After that,
 * SetPhaseStatus and SetSubPhaseStatus address each phase by the position it was added in. Labels
 * and the headline come in Vietnamese or English, and the field defaults start out in Vietnamese.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TorreBex.Models;

namespace TorreBex.ViewModels
{
    public class ProgressStepViewModel : INotifyPropertyChanged
    {
        private double _overallProgress;
        private string _currentAction = "Đang chuẩn bị...";
        private string _headline = "Đang cài đặt...";

        public double OverallProgress
        {
            get => _overallProgress;
            // There is no equality check, so every assignment notifies. ProgressText is raised
            // alongside because it is computed from this field.
            set { _overallProgress = value; OnPropertyChanged(); OnPropertyChanged(nameof(ProgressText)); }
        }

        /// <summary>
        /// The cast truncates rather than rounds, so 42.9 shows as "42%".
        /// </summary>
        public string ProgressText => $"{(int)_overallProgress}%";

        public string CurrentAction
        {
            get => _currentAction;
            set { _currentAction = value; OnPropertyChanged(); }
        }

        public string Headline
        {
            get => _headline;
            set { _headline = value; OnPropertyChanged(); }
        }

        public ObservableCollection<InstallPhase> Phases { get; } = new ObservableCollection<InstallPhase>();

        /// <summary>
        /// The parameterless overload picks the Vietnamese labels.
        /// </summary>
        public void SetupInstallPhases() => SetupInstallPhases(isVietnamese: true);

        public void SetupInstallPhases(bool isVietnamese)
        {
            // Clearing first means a repeated setup replaces the list instead of appending a
            // second set of five phases. Positions 0 to 4 then match the order of the Add calls
            // below.
            Phases.Clear();
            Headline = isVietnamese ? "Đang cài đặt" : "Installing";
            Phases.Add(new InstallPhase { Label = isVietnamese ? "Tải package" : "Download package" });
            Phases.Add(new InstallPhase { Label = isVietnamese ? "Giải nén" : "Extract files" });
            Phases.Add(new InstallPhase { Label = isVietnamese ? "Cài Revit" : "Install Revit" });
            Phases.Add(new InstallPhase { Label = isVietnamese ? "Đăng ký manifest" : "Register manifest" });
            Phases.Add(new InstallPhase { Label = isVietnamese ? "Xác minh" : "Verify" });
        }

        public void SetupUninstallPhases() => SetupUninstallPhases(isVietnamese: true);

        public void SetupUninstallPhases(bool isVietnamese)
        {
            Phases.Clear();
            Headline = isVietnamese ? "Đang gỡ cài đặt" : "Uninstalling";
            Phases.Add(new InstallPhase { Label = isVietnamese ? "Mục registry" : "Registry entries" });
            Phases.Add(new InstallPhase { Label = isVietnamese ? "Tệp đăng ký" : "Registration files" });
            Phases.Add(new InstallPhase { Label = isVietnamese ? "Tệp plugin" : "Plugin files" });
            Phases.Add(new InstallPhase { Label = isVietnamese ? "Cấu hình MCP" : "MCP configuration" });
            Phases.Add(new InstallPhase { Label = isVietnamese ? "Dữ liệu cục bộ" : "Local data" });
        }

        public void SetPhaseStatus(int index, PhaseStatus status)
        {
            // Out-of-range indexes, including negative ones, are ignored without throwing.
            if (index >= 0 && index < Phases.Count)
                Phases[index].Status = status;
        }

        public void SetSubPhaseStatus(int phaseIndex, int subIndex, PhaseStatus status)
        {
            if (phaseIndex >= 0 && phaseIndex < Phases.Count)
            {
                var phase = Phases[phaseIndex];
                // Both indexes are bounds-checked, so for a phase with no sub-phases every sub
                // index is a no-op.
                if (subIndex >= 0 && subIndex < phase.SubPhases.Count)
                    phase.SubPhases[subIndex].Status = status;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
