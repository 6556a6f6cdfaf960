using System;
using System.Threading.Tasks;

using Zalrevel.BLE.PeripheralProxies;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Commands;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.COLA.Constants;
using Zalrevel.NeoBeat.Forms.COLA.Models;
using Zalrevel.NeoBeat.Forms.COLA.Settings;
using Zalrevel.NeoBeat.Forms.COLA.Utils;
using Zalrevel.NeoBeat.Forms.COLA.Validation;
using Zalrevel.NeoBeat.Forms.COLA.Validation.Validators;
using Zalrevel.NeoBeat.Forms.Enums;
using Zalrevel.NeoBeat.Forms.Extensions;
using Zalrevel.NeoBeat.Forms.ViewModels.DeviceInformation;

using NeoBeat.AppResources;
using NeoBeat.VisibleNeoBeat.ConfigRow;
using NeoBeat.VisibleNeoBeat.NeoBeatConfig.ConfigRow;

using Newtonsoft.Json;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace NeoBeat.VisibleNeoBeat.NeoBeatConfig
{
    [XamlFilePath("VisibleNeoBeat/NeoBeatConfig/NeoBeatConfigPage.xaml")]
    public partial class NeoBeatConfigPage : ContentPage, IValueChangeListener, IActionCallback, IndicatorStateCallback
    {
        /// <summary>
        /// Reads every setting back from the device one request at a time, awaiting each before
        /// sending the next, with a 25 ms pause between requests. Lifetime figures are fetched
        /// partway through, and the device clock is set last.
        /// </summary>
        private async Task ReadValuesFromDevice()
        {
            // Passing false to these rows appears to make them query the device without writing a
            // new value.
            await liveStreamingRow           .SendCommand(false);
            await Task.Delay(25);
            await researchStorageModeRow     .SendCommand(false);
            await Task.Delay(25);
            await storageRateRow             .ReadInitialValue();
            await Task.Delay(25);
            await minKeepEpisodeRow          .SendCommand();
            await Task.Delay(25);

            // The lifetime figures use the _chargingNeoBeat device, while the clock write at the
            // end uses _viewModel.ChargingNeoBeat.
            LifeTimeData result = await BLE.BLECommand.SendCommandAsync<LifeTimeData>(DataTransferCommands.GetDeviceLifetimeData, _chargingNeoBeat);

            // Rows are added to the layout, so this must run on the UI thread. BeginInvoke only
            // queues the work; the promise below makes the read sequence wait until it has run.
            Device.BeginInvokeOnMainThread(() =>
            {
                LifeTimeDataSection.Children.Add(new ReadOnlyRow(GetFormattedDuration(result.AccumulatedClinicalRunTime), Localization.AccumulatedClinicalRunTimePrompt, version));
                LifeTimeDataExpandSection.Children.Add(new ReadOnlyRow(GetFormattedDuration(result.AccumulatedTimeOnPatient), Localization.AccumulatedTimeOnPatientPrompt, version));
                LifeTimeDataExpandSection.Children.Add(new ReadOnlyRow(result.NumberOfInacivityTimeouts.ToString(), Localization.NumberOfInactivityYimeoutsPrompt, version));
                LifeTimeDataExpandSection.Children.Add(new ReadOnlyRow(result.NumberOfExitsDueToChargeMode.ToString(), Localization.NumberOfExitsToChargeModePrompt, version));
                LifeTimeDataExpandSection.Children.Add(new ReadOnlyRow(result.NumberOfExitsDueToLowBatter.ToString(), Localization.NumberOfExitsDueToLowBatteryPrompt, version));

                // The promise is set only after all five rows have been added. If anything above
                // throws, it is never set and the awaiting sequence stops here.
                lifeTimePromise.SetResult(true);
            });

            await lifeTimePromise.Task;

            await Task.Delay(25);

            await inactivityAnyPatientRow               .SendCommand();
            await Task.Delay(25);
            await inactivityFirstPatientRow             .SendCommand();
            await Task.Delay(25);
            await hrDisplayUpdateIntervalRow            .SendCommand();
            await Task.Delay(25);
            await hrAverageBufferLengthRow              .SendCommand();
            await Task.Delay(25);
            await ecgAmpSensitivityRow                  .SendCommand();
            await Task.Delay(25);
            await ecgAccSensitivityRow                  .SendCommand();
            await Task.Delay(25);
            await deepSleepLightThresholdRow            .SendCommand();
            await Task.Delay(25);
            await deepSleepWakeLightThresholdRow        .SendCommand();
            await Task.Delay(25);
            await lowBatteryVoltageThresholdRow         .SendCommand();
            await Task.Delay(25);
            await criticalBatteryVoltageThresholdRow    .SendCommand();
            await Task.Delay(25);
            await maxLedIntensityLevelRow               .SendCommand();
            await Task.Delay(25);
            await motionActivateThreshold               .SendCommand();

            // Sends the phone's local time with no time zone information, and the echoed reply is
            // thrown away.
            _  = await BLE.BLECommand.SendCommandWithValueAsync<DateTime, DateTime>(ConfigCommands.SetRTCDateTime, _viewModel.ChargingNeoBeat, DateTime.Now, null);
        }
    }
}
