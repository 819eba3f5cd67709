/*
 * Holds the campaign fetched from the client service and keeps the WPF theme in step with it.
 * Setting a new campaign applies its theme on the main dispatcher; clearing it restores the user's
 * saved theme. Premium users are shown no campaign.
 */
using System;
using Dratavo.ClientService.Models;
using System.Windows;
using WPF.Themes;

namespace Dratavo.FenlaLia.Common
{
	public class CCampaignManager : BaseSingleton<CCampaignManager>
	{
		#region Private Members

		private CCampaign _activeCampaign = null;
		private bool _isBusy = false;

		#endregion


		#region Public Properties

		public Boolean HasActiveCampaign { get { return (ActiveCampaign != null); } }
		public CCampaign ActiveCampaign
		{
			get
			{
				// Checked on every read, so HasActiveCampaign and ApplyThemeCampaign see null for
				// premium users even while a campaign is stored.
				if (BaseSingleton<CServiceProxy>.Instance.IsPremium) return null;
				return _activeCampaign;
			}
			set
			{
				// Setting the same value again skips the theme work and the change notifications.
				if (_activeCampaign == value) return;
				_activeCampaign = value;
				ApplyThemeCampaign();
				OnPropertyChanged("ActiveCampaign");
				OnPropertyChanged("HasActiveCampaign");
			}
		}

		#endregion


		#region Private Methods

		private void ApplyThemeCampaign()
		{
			// Invoke blocks until the dispatcher runs the delegate; the theme is reapplied only
			// when the current one differs.
			CUtility.MainDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate()
			{
				if (ActiveCampaign == null)
				{
					if (ThemeManager.CurrentTheme.ThemeName != Dratavo.FenlaLia.Common.Properties.Settings.Default.Theme)
					{ ThemeManager.SafelyApplyUserTheme(); }
				}
				else
				{
					if (ThemeManager.CurrentTheme.ThemeToken != ActiveCampaign.ThemeToken)
					{ ThemeManager.SafelyApplyCampaignTheme(ActiveCampaign.ThemeToken); }
				}
			});
		}

		#endregion


		#region Public Methods

		public void UpdateCache()
		{
			// A call made while an update is running returns at once. The finally block clears the
			// flag even on failure, and an exception keeps the previous campaign.
			if (_isBusy) return;
			_isBusy = true;
			try
			{
				ActiveCampaign = CServiceProxy.Instance.TryCall(svc => svc.GetActiveCampaign());
			}
			catch(Exception ex)
			{
				Logger.Log("CCampaignManager - UpdateCache Exception! Details: {0}", ELogLevel.Error, ex.CompleteDetails());
				return;
			}
			finally { _isBusy = false; }
		}

		#endregion
	}
}
