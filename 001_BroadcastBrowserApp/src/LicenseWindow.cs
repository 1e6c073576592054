/*
 * Builds a code-only WPF window that shows the current license state, runs a code-based
 * registration flow, and lists activated computers so one can be released. Every button sends its
 * work through Run, which allows one asynchronous operation at a time by keeping it in the
 * operation field. UpdateDetails runs on a one-second timer and after each Run, and rebuilds the
 * text and button states from the shared licensing client, operation and pendingLink. Registration
 * shows a user code, then polls until approval, a terminal error, or an activation limit that
 * opens the computer list. Closing waits until the running operation has seen cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace BroadcastBrowser.App;

/// <summary>
/// A single settings window for licensing, computer management, and output availability.
/// </summary>
sealed class LicenseWindow:Window
{
    /// <summary>
    /// Holds the license, offline expiry and save state last drawn, so the field cards are rebuilt
    /// only when one of those changes and not on every timer tick.
    /// </summary>
    string? detailsKey;
    readonly TextBlock details=new() { TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0) };
    readonly TextBlock message, status=new() { FontSize=22,FontWeight=FontWeights.SemiBold };
    readonly TextBox code;
    readonly WrapPanel licenseFields=new() { Margin=new Thickness(0,12,0,0) };
    readonly Border licenseCard=new();
    readonly StackPanel computers;
    readonly Button register,refresh,devices,deactivate;
    /// <summary>
    /// Cancelled once, when the window starts closing; every licensing call gets its token, and Run
    /// and PollAsync stop starting or repeating work once it fires.
    /// </summary>
    readonly CancellationTokenSource closing=new();
    readonly System.Windows.Threading.DispatcherTimer timer=new() { Interval=TimeSpan.FromSeconds(1) };
    /// <summary>
    /// The single operation in flight; a completed task means the window is idle. Run replaces it,
    /// and the Closing handler awaits it.
    /// </summary>
    Task operation=Task.CompletedTask;
    /// <summary>
    /// pendingLink is true from a successful StartLinkAsync until the link completes or fails as
    /// expired or denied; it changes how computers are listed and released and keeps deactivation
    /// disabled. allowClose lets the deferred second Close through.
    /// </summary>
    bool pendingLink,allowClose;

    internal LicenseWindow()
    {
        Title="License — Broadcast Browser";Width=740;Height=740;MinWidth=500;MinHeight=420;WindowStartupLocation=WindowStartupLocation.CenterOwner;SetResourceReference(StyleProperty,typeof(Window));
        var content=new StackPanel { Margin=new Thickness(22) };
        content.Children.Add(new TextBlock { Text="Broadcast Browser",FontSize=26,FontWeight=FontWeights.SemiBold });
        content.Children.Add(Label("License & computers",14));
        var licenseContent=new StackPanel();licenseContent.Children.Add(status);licenseContent.Children.Add(details);licenseContent.Children.Add(licenseFields);
        licenseCard.Child=licenseContent;licenseCard.Padding=new Thickness(18);licenseCard.CornerRadius=new CornerRadius(6);licenseCard.Margin=new Thickness(0,18,0,16);licenseCard.SetResourceReference(BackgroundProperty,"PanelBrush");
        content.Children.Add(licenseCard);
        var purchase=ProductLinks.Purchase(this);purchase.Margin=new Thickness(0,0,0,16);content.Children.Add(purchase);
        message=new TextBlock { TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,12) };
        code=new TextBox { IsReadOnly=true,Visibility=Visibility.Collapsed,FontSize=24,Margin=new Thickness(0,4,0,12) };
        computers=new StackPanel();
        register=new Button { Content="Register / Change license" };refresh=new Button { Content="Check license" };
        devices=new Button { Content="Manage computers" };deactivate=new Button { Content="Deactivate this computer" };
        var actions=new WrapPanel();
        foreach(var button in new[] { register,refresh }){button.Margin=new Thickness(0,0,8,8);actions.Children.Add(button);}
        content.Children.Add(actions);AutomationProperties.SetName(code,"Registration code");content.Children.Add(code);content.Children.Add(message);
        content.Children.Add(new TextBlock { Text="Computers",FontSize=18,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,14,0,4) });
        content.Children.Add(Label("Review connected computers or release an activation for another device."));
        var computerActions=new WrapPanel { Margin=new Thickness(0,10,0,12) };
        foreach(var button in new[] { devices,deactivate }){button.Margin=new Thickness(0,0,8,8);computerActions.Children.Add(button);}
        content.Children.Add(computerActions);content.Children.Add(computers);
        var close=new Button { Content="Close",IsCancel=true,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,12,0,0) };close.Click+=(_,_)=>Close();
        var footer=new DockPanel { Margin=new Thickness(0) };
        var footerBorder=new Border { Child=close,Padding=new Thickness(22,0,22,16) };
        DockPanel.SetDock(footerBorder,Dock.Bottom);footer.Children.Add(footerBorder);
        footer.Children.Add(new ScrollViewer { Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto });
        footer.SetResourceReference(BackgroundProperty,"WindowBrush");Content=footer;
        register.Click+=(_,_)=>Run(LinkAsync);
        refresh.Click+=(_,_)=>Run(async()=>{await AppLicensing.Client!.RefreshAsync(closing.Token);message.Text="License checked.";});
        devices.Click+=(_,_)=>Run(LoadComputersAsync);
        deactivate.Click+=(_,_)=>
        {
            // Deactivation runs only on Yes; the computer list is cleared afterwards because it
            // described the activation that was just removed.
            if(MessageBox.Show(this,"Deactivate this computer? GPU, DeckLink, and other licensed outputs will stop. Software output windows and saving remain available.","Deactivate",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes)
                Run(async()=>{await AppLicensing.Client!.DeactivateAsync(closing.Token);computers.Children.Clear();message.Text="This computer is deactivated.";});
        };
        // Re-reads client state every second so changes made outside this window, such as a new
        // offline expiry, show up without a click.
        timer.Tick+=(_,_)=>UpdateDetails();
        Loaded+=(_,_)=>{UpdateDetails();timer.Start();};
        Closing+=async(_,e)=>
        {
            if(allowClose)return;
            // The first close is cancelled so the running operation can observe the token and
            // finish before the window goes away.
            e.Cancel=true;closing.Cancel();timer.Stop();await operation;
            // Invoking through the Dispatcher queues the real Close until after this handler
            // returns, even when operation was already complete and the awaits finished at once.
            await Dispatcher.InvokeAsync(()=>{allowClose=true;Close();});
        };
    }

    internal void ReceiveCallback(Uri uri)
    {
        // A missing client makes the comparison false, so the URI is ignored just as when the
        // client rejects it.
        if(AppLicensing.Client?.AcceptCallback(uri)!=true)return;
        Activate();message.Text="Registration callback received. Checking approval…";
        // Polling restarts only for a pending link with nothing else running; a poll that is
        // already running is left to continue.
        if(operation.IsCompleted&&pendingLink)Run(()=>PollAsync());
    }

    void UpdateDetails()
    {
        var client=AppLicensing.Client;var license=client?.License;
        status.Text=client?.CanSave==true?"Registered":"Software outputs available";
        details.Text=client?.CanSave==true?"All video output types are available, including GPU and DeckLink.":
            "Software output windows and workspace saving are free. Register to unlock GPU, DeckLink, and other video outputs.";
        // A linked client that cannot save gets this text instead of the generic unregistered
        // text.
        if(client?.IsLinked==true&&!client.CanSave)details.Text="Software output windows and saving remain available. Check your license to unlock the other video outputs.";
        if(client==null&&!string.IsNullOrEmpty(AppLicensing.Error))details.Text+="\n"+AppLicensing.Error;
        // Example: the same license and expiry with CanSave turning from False to True gives a new
        // key, so the fields are rebuilt.
        var nextDetailsKey=$"{license}|{client?.OfflineValidUntil}|{client?.CanSave}";
        if(detailsKey!=nextDetailsKey)
        {
            detailsKey=nextDetailsKey;licenseFields.Children.Clear();
            if(license!=null)
            {
                AddField("Edition",license.EditionName??"All editions");
                // ToTitleCase turns a value such as "annual plan" into "Annual Plan"; a null model
                // becomes an empty string, which AddField shows as "Not provided".
                AddField("License type",System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(license.LicenseModel??""));
                // With both names missing, Trim leaves an empty string, so the field reads "Not
                // provided".
                AddField("Registered to",$"{license.AuthorizedUser?.FirstName} {license.AuthorizedUser?.LastName}".Trim());
                AddField("Email",license.AuthorizedUser?.Email);
                AddField("License expires",license.ExpiresAt?.ToLocalTime().ToString("g")??"No expiration");
                // license is non-null only when client is, so the null-forgiving operator holds
                // here.
                AddField("Offline access until",client!.OfflineValidUntil?.ToLocalTime().ToString("g")??"Online check required");
            }
        }
        message.Visibility=string.IsNullOrWhiteSpace(message.Text)?Visibility.Collapsed:Visibility.Visible;
        // While an operation runs or after closing starts, every action is disabled, which is what
        // makes Run's one-at-a-time rule visible to the user.
        bool enabled=operation.IsCompleted&&!closing.IsCancellationRequested;
        computers.IsEnabled=enabled;
        register.IsEnabled=enabled&&client!=null;refresh.IsEnabled=enabled&&client?.IsLinked==true;
        // The computer list can be opened during a pending link, so a slot can be freed when the
        // activation limit is hit.
        devices.IsEnabled=enabled&&client!=null&&(client.IsLinked||pendingLink);
        deactivate.IsEnabled=enabled&&client?.IsLinked==true&&!pendingLink;
    }

    static TextBlock Label(string text,double size=12){var label=new TextBlock { Text=text,FontSize=size,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,3,0,4) };label.SetResourceReference(TextBlock.ForegroundProperty,"MutedTextBrush");return label;}

    void AddField(string label,string? value)
    {
        var panel=new StackPanel { Width=250,Margin=new Thickness(0,0,14,10) };
        panel.Children.Add(Label(label));
        panel.Children.Add(new TextBlock { Text=string.IsNullOrWhiteSpace(value)?"Not provided":value,TextWrapping=TextWrapping.Wrap,FontWeight=FontWeights.SemiBold });
        licenseFields.Children.Add(panel);
    }

    void Run(Func<Task> action)
    {
        // Clicks made while busy or closing are dropped, not queued.
        if(!operation.IsCompleted||closing.IsCancellationRequested)return;
        // Calling UpdateDetails right away disables the buttons before the first await inside the
        // action yields.
        operation=ObserveAsync(action);UpdateDetails();
    }

    async Task ObserveAsync(Func<Task> action)
    {
        // Cancellation is swallowed only when it comes from closing; any other cancellation
        // reaches the general handler and is shown as a message.
        try{await action();}
        catch(OperationCanceledException)when(closing.IsCancellationRequested){}
        catch(TortaBex.SoftwareAuthException e) when(e.Code is "expired_token" or "access_denied")
        {
            // An expired or denied code ends the link attempt, so the code box is hidden and
            // deactivation can become enabled again.
            pendingLink=false;code.Visibility=Visibility.Collapsed;message.Text=e.Message;
        }
        catch(Exception e){message.Text=AppLicensing.FriendlyError(e);}
    }

    async Task LinkAsync()
    {
        computers.Children.Clear();
        AppProtocol.Register();
        var request=await AppLicensing.Client!.StartLinkAsync(true,closing.Token);
        pendingLink=true;
        code.Text=request.UserCode;code.Visibility=Visibility.Visible;
        message.Text="Enter this code on the account page and approve Broadcast Browser. This window will update automatically.";
        TortaBex.LicensingClient.OpenBrowser(request);
        // Polls at the interval the link request returns; callers that resume polling use the
        // default of five seconds.
        await PollAsync(request.Interval);
    }

    async Task PollAsync(int interval=5)
    {
        // The loop ends on success, on the activation limit, or on closing; any other exception
        // leaves it and is reported by ObserveAsync.
        while(!closing.IsCancellationRequested)
        {
            try
            {
                await AppLicensing.Client!.CompleteLinkAsync(closing.Token);
                pendingLink=false;code.Visibility=Visibility.Collapsed;
                message.Text="Registration complete. All video output types are now available.";
                computers.Children.Clear();
                break;
            }
            catch(TortaBex.SoftwareAuthException e) when(e.Code is "authorization_pending" or "slow_down")
            {
                // Both pending and slow_down wait the same interval. The token makes the delay
                // throw on close, and ObserveAsync swallows that.
                await Task.Delay(TimeSpan.FromSeconds(interval),closing.Token);
            }
            catch(TortaBex.SoftwareAuthException e) when(e.Code=="activation_limit")
            {
                message.Text="All activations are in use. Release another computer below to finish registering this one.";
                // Returns with pendingLink still true, so releasing a computer from the list
                // resumes polling and finishes the registration.
                await LoadComputersAsync();return;
            }
        }
    }

    async Task LoadComputersAsync()
    {
        // pendingLink is passed on, so the list request matches the state of the link attempt.
        var list=await AppLicensing.Client!.ListInstallationsAsync(pendingLink,closing.Token);
        computers.Children.Clear();
        var count=new TextBlock { Text=$"{list.UsedInstallations} of {list.MaxInstallations} activations used",FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,10) };
        computers.Children.Add(count);
        if(list.Installations.Length==0) computers.Children.Add(Label("No computers are connected to this license."));
        foreach(var computer in list.Installations)
        {
            var row=new DockPanel { Margin=new Thickness(0,0,0,12) };
            // The current computer cannot release itself here; that is the job of the deactivate
            // button.
            var release=new Button { Content=computer.IsCurrent?"This computer":"Release",IsEnabled=!computer.IsCurrent,Margin=new Thickness(12,0,0,0) };
            DockPanel.SetDock(release,Dock.Right);row.Children.Add(release);
            var info=new StackPanel();
            info.Children.Add(new TextBlock { Text=computer.DeviceName,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap });
            info.Children.Add(Label("Last connected: "+(computer.LastCheckin?.ToLocalTime().ToString("g")??"Unknown")));
            info.Children.Add(Label("Version: "+(computer.AppVersion??"Not available")));
            row.Children.Add(info);
            release.Click+=(_,_)=>
            {
                if(MessageBox.Show(this,$"Release the activation for {computer.DeviceName}? An offline computer can retain access until its offline license expires.",
                    "Release computer",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;
                // This runs inside Run, so the follow-up PollAsync or LoadComputersAsync is
                // awaited directly; going through Run again would be dropped because the operation
                // is still busy.
                Run(async()=>{await AppLicensing.Client!.ReleaseInstallationAsync(computer.InstallationKey,pendingLink,closing.Token);
                    if(pendingLink)await PollAsync();else{message.Text="Activation released.";await LoadComputersAsync();}});
            };
            var card=new Border { Child=row,Padding=new Thickness(14,12,14,0),CornerRadius=new CornerRadius(5),Margin=new Thickness(0,0,0,8) };
            card.SetResourceReference(BackgroundProperty,"PanelBrush");computers.Children.Add(card);
        }
    }
}
