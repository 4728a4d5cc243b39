/*
 * Shows a ten-bar charge meter with two text labels above the item prompt. The meter is built by
 * cloning the game's battery display on the first Update that finds both the prompt and the
 * battery UI. Each later Update shows the panel, then, only when the charge differs from the last
 * one drawn, reshapes the bars at four units per bar, tints them with the given colours and writes
 * the count out of 40. Hide deactivates the panel but keeps it for reuse, and Dispose destroys it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrilaRex;

internal sealed class GhostGauge : System.IDisposable
{
    private GameObject panel;
    private BatteryVisualLogic meter;
    private TextMeshProUGUI count;
    private int previous = -1;

    /// <summary>
    /// Creates a small centred text object at horizontal offset x, copying the prompt's font and
    /// gradient so it matches the prompt's look.
    /// </summary>
    private static TextMeshProUGUI Label( Transform parent, TextMeshProUGUI source,
                                          string text, float x )
    {
        RectTransform pane = new GameObject( "Plasma " + text, typeof( RectTransform ) ).transform as RectTransform;
        pane.gameObject.layer = parent.gameObject.layer;
        pane.SetParent( parent, false );
        pane.anchoredPosition = new Vector2( x, 0 );
        pane.sizeDelta = new Vector2( 42, 14 );
        TextMeshProUGUI label = pane.gameObject.AddComponent<TextMeshProUGUI>();
        label.font = source.font;
        label.fontSize = 11;
        label.alignment = TextAlignmentOptions.Center;
        label.raycastTarget = false;
        label.colorGradient = source.colorGradient;
        label.enableVertexGradient = source.enableVertexGradient;
        label.text = text;
        return label;
    }

    private void Build( TextMeshProUGUI prompt, BatteryVisualLogic source )
    {
        /* A dedicated anchor above the native HUD, contained inside the prompt
           canvas instead of fighting its mutable prompt positions. */
        panel = new GameObject( "Ghost gun battery", typeof( RectTransform ) );
        panel.SetActive( false );
        panel.layer = prompt.gameObject.layer;
        RectTransform pane = ( RectTransform ) panel.transform;
        pane.SetParent( prompt.transform, false );
        pane.anchoredPosition = new Vector2( 0, 40 );

        meter = UnityEngine.Object.Instantiate( source, pane, false );
        meter.itemBattery = null;
        meter.inUI = true;
        meter.batteryBars = GhostPods.Bars;
        /* Disable child width scaling before our first update. */
        meter.batteryBarContainerGroup.childScaleWidth = false;
        meter.transform.localPosition = Vector3.zero;
        meter.transform.localRotation = Quaternion.identity;
        meter.transform.localScale = Vector3.one * 1.15F;
        foreach ( Transform bar in meter.batteryBarContainer )
        {
            // Destroy takes effect only at frame end, so the copied bars are hidden first to keep
            // them from showing meanwhile.
            bar.gameObject.SetActive( false );
            UnityEngine.Object.Destroy( bar.gameObject );
        }
        meter.gameObject.SetActive( true );

        Label( pane, prompt, "PLASMA", -53 );
        count = Label( pane, prompt, "", 53 );
        previous = -1;
    }

    internal void Update( int charge, ColorPresets colors )
    {
        if ( !ItemInfoUI.instance || !BatteryUI.instance )
        {
            return;
        }
        if ( !panel )
        {
            TextMeshProUGUI prompt = ItemInfoUI.instance.GetComponent<TextMeshProUGUI>();
            BatteryVisualLogic source = BatteryUI.instance.batteryVisualLogic;
            if ( !prompt || !source || !source.batteryBarPrefab || !source.batteryBarContainer )
            {
                return;
            }
            Build( prompt, source );
        }
        if ( !panel.activeSelf )
        {
            panel.SetActive( true );
        }
        // Drawing waits until the container holds exactly ten bars; copied bars still pending
        // destruction also count toward this.
        if ( !meter || !meter.isActiveAndEnabled || meter.batteryBarContainer.childCount != GhostPods.Bars )
        {
            return;
        }

        /* An empty gauge is shown as exhausted at 20%. */
        if ( charge == 0 )
        {
            meter.OverrideChargeNeeded( .2F, true );
        }

        // The zero-charge override above runs on every call; everything below runs only when the
        // charge has changed.
        if ( previous == charge )
        {
            return;
        }
        // Rounds up to whole bars: a charge of 13 gives 4 bars, the fourth at (13 - 12) / 4 = 0.25
        // of full width, while 16 gives 4 full bars and 0 gives none.
        int display = ( charge + GhostPods.PerBar - 1 ) / GhostPods.PerBar;
        Transform bars = meter.batteryBarContainer;
        for ( int i = 0; i < GhostPods.Bars; i++ )
        {
            RectTransform bar = ( RectTransform ) bars.GetChild( i );
            float portion = i == display - 1
                ? ( charge - i * GhostPods.PerBar ) / ( float ) GhostPods.PerBar
                : 1;
            // A partial bar pivots on its left edge so the scale shrinks it from the right; full
            // bars keep a centred pivot.
            bar.pivot = new Vector2( portion < 1 ? 0 : .5F, .5F );
            bar.localScale = new Vector3( portion, 1, 1 );
            // Only on the first draw after a build are the bars above the charge made transparent.
            if ( previous < 0 && i >= display )
            {
                bar.GetComponent<RawImage>().color = Color.clear;
            }
        }
        meter.BatteryBarsUpdate( display, true );
        if ( colors )
        {
            meter.BatteryColorMainSet( colors.GetColorLight() );
            meter.batteryBorderMain.color = colors.GetColorMain();
        }
        count.text = charge + "/" + GhostPods.Capacity;
        previous = charge;
    }

    internal void Hide()
    {
        if ( panel && panel.activeSelf )
        {
            panel.SetActive( false );
        }
    }

    public void Dispose()
    {
        if ( panel )
        {
            UnityEngine.Object.Destroy( panel );
        }
    }
}
