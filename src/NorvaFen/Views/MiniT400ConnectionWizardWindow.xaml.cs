/*
 * A WPF wizard window that checks whether Windows sees a MINI-T400ME device with a ready COM port,
 * probes ports for a responding device, and lets the user accept the first successful probe. On
 * load and on refresh it runs a quick pass limited to ports of driver-ready devices, and the
 * full-search button runs an exhaustive pass. Windows inspection, port probing and driver repair
 * run on the thread pool, and the UI is updated after each await. A shared _busy flag, set through
 * SetBusy, keeps passes and repair from overlapping. Accepting sets DialogResult to true and
 * leaves SelectedProbe for the caller to read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Views;

public partial class MiniT400ConnectionWizardWindow
{
    /// <summary>
    /// Used both for inspecting devices and for the driver repair; _miniT400 does the protocol
    /// probing of ports.
    /// </summary>
    private readonly MiniT400WindowsDeviceService _windowsDevices =
        new MiniT400WindowsDeviceService();

    private readonly MiniT400Service _miniT400 = new MiniT400Service();
    /// <summary>
    /// Null until the first inspection finishes, which SetBusy treats as a reason to allow the
    /// repair button.
    /// </summary>
    private MiniT400WindowsInspection _inspection;
    private bool _busy;

    public MiniT400ConnectionWizardWindow()
    {
        InitializeComponent();

        // The async handler needs no catch of its own, because InspectAndProbeAsync catches every
        // exception from inspection and probing.
        Loaded += async (_, _) =>
        {
            await InspectAndProbeAsync(false);
        };
    }

    /// <summary>
    /// Set only by a successful probe and cleared at the start of each pass, so a result from an
    /// earlier pass cannot be accepted.
    /// </summary>
    public MiniT400PortProbeResult SelectedProbe { get; private set; }

    private async System.Threading.Tasks.Task InspectAndProbeAsync(
        bool exhaustive
    )
    {
        // A click that arrives while a pass or a repair is running is dropped, not queued.
        if (_busy)
        {
            return;
        }

        SetBusy(
            true,
            exhaustive
                ? "Виконую повний безпечний пошук…"
                : "Перевіряю Windows і MINI-T400ME…"
        );

        // Cleared before any await so the accept button stays off for the whole pass, even if it
        // fails.
        SelectedProbe = null;
        UseSettingsButton.IsEnabled = false;
        ProtocolStatusText.Text = "Очікування перевірки…";

        try
        {
            _inspection = await System.Threading.Tasks.Task.Run(
                () => _windowsDevices.Inspect()
            );

            RenderInspection(_inspection);

            // Keeps only ports of devices whose driver is ready, with duplicates removed
            // case-insensitively, so "COM3" and "com3" are probed once.
            var preferredPorts = _inspection.Devices
                .Where(x => x.DriverReady && !string.IsNullOrWhiteSpace(
                    x.ComPort
                ))
                .Select(x => x.ComPort)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // A quick pass with no ready port stops here; an exhaustive pass goes on and hands
            // ProbePorts null instead of an empty list.
            if (!exhaustive && preferredPorts.Length == 0)
            {
                ProtocolStatusText.Text =
                    "— Спочатку Windows повинен створити COM-порт для MINI-T400ME.";
                ProgressText.Text =
                    _inspection.Devices.Count == 0
                        ? "Підключіть і ввімкніть РРО, потім натисніть «Перевірити ще раз»."
                        : "Натисніть «Відновити драйвер Windows», якщо COM-порт не з’явився.";
                // Returning inside try still runs finally, which passes the ProgressText just set
                // to SetBusy, so that hint stays visible.
                return;
            }

            ProtocolStatusText.Text = exhaustive
                ? "… Перевіряю всі доступні COM-порти й підтримувані профілі."
                : "… Читаю безпечні інформаційні команди V0 і GS0.";

            var probeResults = await System.Threading.Tasks.Task.Run(
                () => _miniT400.ProbePorts(
                    exhaustive,
                    preferredPorts.Length == 0 ? null : preferredPorts
                )
            );

            var successful = probeResults
                .Where(x => x.Success)
                .ToList();

            // An empty result means no port was tried at all, while non-empty results with no
            // success mean the device did not answer.
            if (successful.Count == 0)
            {
                ProtocolStatusText.Text =
                    probeResults.Count == 0
                        ? "✕ У Windows немає доступного COM-порту для перевірки."
                        : "✕ РРО не відповів. " +
                            SummarizeFailures(probeResults);
                ProgressText.Text =
                    "Перевірте на РРО: 218 → USB → «ПК» та 204 → «OFF-LINE».";
                return;
            }

            // The first successful result wins, in the order ProbePorts returned them.
            SelectedProbe = successful[0];
            ProtocolStatusText.Text =
                "✓ " + SelectedProbe.Display;
            UseSettingsButton.IsEnabled = true;
            ProgressText.Text =
                "Підключення готове. Натисніть «Використати налаштування».";
        }
        catch (Exception ex)
        {
            // SelectedProbe stays null here, so the accept button remains disabled after an error.
            ProtocolStatusText.Text = "✕ Помилка перевірки: " + ex.Message;
            ProgressText.Text =
                "Жодних фіскальних команд не виконано.";
        }
        finally
        {
            // Recomputes every button state once the pass ends; passing ProgressText.Text keeps
            // the last message instead of clearing it.
            SetBusy(false, ProgressText.Text);
        }
    }

    /// <summary>
    /// Writes the Windows, USB device, driver and COM port status lines from one inspection. The
    /// repair-button state set here matches the rule SetBusy applies when the pass ends.
    /// </summary>
    private void RenderInspection(MiniT400WindowsInspection inspection)
    {
        WindowsStatusText.Text =
            (inspection.IsSupportedWindows ? "✓ " : "⚠ ") +
            (string.IsNullOrWhiteSpace(inspection.WindowsName)
                ? "Windows"
                : inspection.WindowsName) +
            " · " + inspection.WindowsVersion;

        // With no preferred device, only the presence of the inbox usbser.inf decides whether
        // repair is offered.
        var device = inspection.PreferredDevice;

        if (device == null)
        {
            UsbDeviceStatusText.Text =
                "✕ MINI-T400ME не знайдено (VID_FFFF / PID_0033 або PID_0005).";
            DriverStatusText.Text = inspection.InboxUsbserInfExists
                ? "✓ Системний usbser.inf є у Windows і готовий до автоматичного підключення."
                : "✕ Системний usbser.inf не знайдено.";
            ComPortStatusText.Text =
                "— COM-порт ще не створено.";
            RepairDriverButton.IsEnabled =
                inspection.InboxUsbserInfExists;
        }
        else
        {
            // A device Windows remembers but which is not present gets a warning prefix instead of
            // a check mark.
            UsbDeviceStatusText.Text =
                (device.Present ? "✓ " : "⚠ Windows пам’ятає пристрій, але зараз він не підключений: ") +
                (string.IsNullOrWhiteSpace(device.FriendlyName)
                    ? "MINI-T400ME"
                    : device.FriendlyName) +
                " · " + device.DeviceId;

            if (device.DriverReady)
            {
                DriverStatusText.Text =
                    "✓ Підписаний " +
                    (string.IsNullOrWhiteSpace(device.DriverProvider)
                        ? "системний драйвер"
                        : device.DriverProvider) + " · " +
                    (string.IsNullOrWhiteSpace(device.DriverInfName)
                        ? "usbser"
                        : device.DriverInfName) +
                    (string.IsNullOrWhiteSpace(device.DriverVersion)
                        ? string.Empty
                        : " · " + device.DriverVersion);

                ComPortStatusText.Text =
                    "✓ " + device.ComPort +
                    " готовий до роботи.";
                RepairDriverButton.IsEnabled = false;
            }
            else
            {
                // The unsigned-driver message needs both readable driver metadata and a missing
                // signature; otherwise the Windows error code is shown.
                DriverStatusText.Text = device.DriverMetadataAvailable &&
                    !device.IsDriverSigned
                    ? "✕ Виявлено непідписаний драйвер. NorvaFen не використовуватиме його."
                    : "⚠ Драйвер або COM-інтерфейс не готовий (код Windows " +
                        device.ConfigManagerErrorCode + ").";

                ComPortStatusText.Text = string.IsNullOrWhiteSpace(
                    device.ComPort
                )
                    ? "✕ Windows не створив COM-порт."
                    : "⚠ Знайдено " + device.ComPort +
                        ", але драйвер ще не готовий.";

                RepairDriverButton.IsEnabled =
                    inspection.InboxUsbserInfExists;
            }
        }

        DetailsText.Text =
            "Інтернет для usbser.inf не потрібний: драйвер входить до Windows 10/11. " +
            "NorvaFen не вимикає перевірку цифрових підписів і не встановлює старий непідписаний пакет MINI-TXX." +
            (string.IsNullOrWhiteSpace(inspection.Error)
                ? string.Empty
                : "\n\nДодаткова діагностика: " + inspection.Error);
    }

    private async void RepairDriverButton_OnClick(
        object sender,
        RoutedEventArgs e
    )
    {
        if (_busy)
        {
            return;
        }

        // Yes is the default button, and any other answer leaves without touching the busy state.
        var confirmation = MessageBox.Show(
            this,
            "NorvaFen попросить права адміністратора і запустить системний PnPUtil. " +
            "До підключеного пристрою буде повторно застосовано лише підписаний Microsoft usbser.inf із папки Windows." +
            "\n\nПродовжити?",
            "Відновлення драйвера MINI-T400ME",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.Yes
        );

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        SetBusy(true, "Очікую підтвердження Windows…");

        try
        {
            // The repair runs off the UI thread because it waits for the Windows elevation prompt
            // and PnPUtil.
            var repair = await System.Threading.Tasks.Task.Run(
                () => _windowsDevices.RepairWithWindowsInboxDriver()
            );

            ProgressText.Text = repair.Message;

            // A failed or canceled repair is reported in a dialog, with an information icon when
            // the user canceled and a warning otherwise, and no re-check follows.
            if (!repair.Completed)
            {
                MessageBox.Show(
                    this,
                    repair.Message,
                    "Драйвер MINI-T400ME",
                    MessageBoxButton.OK,
                    repair.CanceledByUser
                        ? MessageBoxImage.Information
                        : MessageBoxImage.Warning
                );
                return;
            }
        }
        finally
        {
            // Busy must be released before the re-check below, because InspectAndProbeAsync
            // returns at once while _busy is true.
            SetBusy(false, ProgressText.Text);
        }

        // After a completed repair, a quick pass picks up the COM port that the driver should now
        // expose.
        await InspectAndProbeAsync(false);
    }

    private async void RefreshButton_OnClick(
        object sender,
        RoutedEventArgs e
    )
    {
        await InspectAndProbeAsync(false);
    }

    private async void FullSearchButton_OnClick(
        object sender,
        RoutedEventArgs e
    )
    {
        await InspectAndProbeAsync(true);
    }

    private void UseSettingsButton_OnClick(
        object sender,
        RoutedEventArgs e
    )
    {
        // The button is already disabled without a probe; this guard also covers a click that
        // slips through.
        if (SelectedProbe == null)
        {
            return;
        }

        // Setting DialogResult closes the window when it was opened with ShowDialog and returns
        // true to the caller.
        DialogResult = true;
    }

    private void CloseButton_OnClick(
        object sender,
        RoutedEventArgs e
    )
    {
        Close();
    }

    /// <summary>
    /// Single place that derives button states from _busy, _inspection and SelectedProbe, so each
    /// pass ends with consistent controls.
    /// </summary>
    private void SetBusy(bool busy, string message)
    {
        _busy = busy;
        RefreshButton.IsEnabled = !busy;
        FullSearchButton.IsEnabled = !busy;
        // Repair is allowed before any inspection, or when the inbox inf exists and the preferred
        // device is missing or not driver-ready; for example, an inf present with a ready device
        // disables it.
        RepairDriverButton.IsEnabled = !busy && (
            _inspection == null ||
            (_inspection.InboxUsbserInfExists &&
                !(_inspection.PreferredDevice?.DriverReady ?? false))
        );
        UseSettingsButton.IsEnabled =
            !busy && SelectedProbe != null;
        ProgressText.Text = message ?? string.Empty;
    }

    /// <summary>
    /// Builds the failure hint: ports reported busy take priority; otherwise every probed port name
    /// is listed.
    /// </summary>
    private static string SummarizeFailures(
        IReadOnlyCollection<MiniT400PortProbeResult> results
    )
    {
        // Compares FailureKind against the exact string "Busy", so any other spelling counts as a
        // plain failure.
        var busy = results.Where(x => x.FailureKind == "Busy")
            .Select(x => x.PortName)
            .Distinct()
            .ToArray();

        if (busy.Length > 0)
        {
            return "Порт зайнятий: " + string.Join(", ", busy) + ".";
        }

        // Blank port names are skipped, so results without a name give the no-ports message; COM3
        // and COM5 failing otherwise would list "COM3, COM5".
        var locked = results
            .Select(x => x.PortName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct()
            .ToArray();

        return locked.Length == 0
            ? "Немає доступних COM-портів."
            : "Перевірено: " + string.Join(", ", locked) + ".";
    }
}
