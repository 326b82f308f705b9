/*
 * Turns Windows power mode notifications into PowerMode updates for subscribers. The handler
 * registers its callback with the event provider when it is built and removes it in the finalizer.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;

namespace TransferAgentService
{
	public class PowerMode
	{
		public PowerMode(PowerModeValues value)
		{
			this.Mode = value;
		}

		public PowerModeValues Mode
		{
			get;
			private set;
		}
	}

	class PowerModeHandler : Subscribable<PowerMode>
	{
		private readonly ILogger logger;
		private readonly TransferAgentService.Windows.IPowerModeChangedEventProvider powerModeChangeEventProvider;
		public PowerModeHandler(ILogger<PowerModeHandler> logger, TransferAgentService.Windows.IPowerModeChangedEventProvider powerModeChangeEventProvider)
		{
			powerModeChangeEventProvider.Subscribe(new PowerModeChangedEventHandler(OnPowerModeChanged));
			this.logger = logger;
			this.powerModeChangeEventProvider = powerModeChangeEventProvider;
		}

		private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
		{
			logger.LogInformation($"Power changed: {e.Mode}");
			// Only resume and suspend are published; any other mode, such as a status change, is
			// only logged.
			switch (e.Mode)
			{
				case PowerModes.Resume:
					PublishUpdate(new PowerMode(PowerModeValues.Resume));
					break;
				case PowerModes.Suspend:
					PublishUpdate(new PowerMode(PowerModeValues.Suspend));
					break;
			}
		}

		~PowerModeHandler()
		{
			// A new delegate built from the same method and instance is equal to the one
			// registered in the constructor.
			powerModeChangeEventProvider.Unsubscribe(new PowerModeChangedEventHandler(OnPowerModeChanged));
		}
	}
}
