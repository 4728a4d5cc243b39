// Stand-in for the host game (Assembly-CSharp), written for this project: the item prompt and the battery meter.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;
    public TextMeshProUGUI Text;
    private ItemAttributes itemAttributes;
    private float showTimer;

    private void Awake()
    {
        instance = this;
        Text = GetComponent<TextMeshProUGUI>();
    }

    // Shows the text for an item while it keeps being called; it clears a moment after the calls stop.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemInfoText(ItemAttributes _itemAttributes, string message, bool enemy = false)
    {
        itemAttributes = _itemAttributes;
        showTimer = 0.1f;
        Text.text = message ?? "";
        Text.color = enemy ? new Color(1f, 0.3f, 0.3f) : Color.white;
    }

    private void Update()
    {
        if (showTimer <= 0f) return;
        showTimer -= Time.deltaTime;
        if (showTimer > 0f) return;
        Text.text = "";
        itemAttributes = null;
    }
}

public class BatteryUI : MonoBehaviour
{
    public static BatteryUI instance;
    public BatteryVisualLogic batteryVisualLogic;
    private void Awake() => instance = this;
}

public class BatteryVisualLogic : MonoBehaviour
{
    public ItemBattery itemBattery;
    public bool inUI;
    public int batteryBars = 6;
    public GameObject batteryBarPrefab;
    public Transform batteryBarContainer;
    public HorizontalLayoutGroup batteryBarContainerGroup;
    public RawImage batteryBorderMain;
    public Color batteryColorMain = new(0.3f, 1f, 0.4f), batteryColorEmpty = new(0.1f, 0.1f, 0.1f, 0.4f);
    private int batteryBarsLit = -1;
    private bool chargeNeeded;
    private float chargeNeededAmount;

    // Builds the bars from the prefab.
    private void Start()
    {
        for (int i = 0; i < batteryBars; i++)
            Instantiate(batteryBarPrefab, batteryBarContainer, false).name = "Battery Bar " + (i + 1);
        BatteryBarsUpdate(batteryBars, true);
    }

    private void Update()
    {
        if (itemBattery) BatteryBarsUpdate(Mathf.CeilToInt(itemBattery.batteryLife / 100f * batteryBars), false);
    }

    // Lights the first `bars` bars in the main colour and dims the rest.
    public void BatteryBarsUpdate(int bars, bool forceUpdate)
    {
        if (bars == batteryBarsLit && !forceUpdate) return;
        batteryBarsLit = bars;
        int index = 0;
        foreach (Transform bar in batteryBarContainer)
        {
            RawImage image = bar.GetComponent<RawImage>();
            if (image) image.color = index < bars ? batteryColorMain : batteryColorEmpty;
            index++;
        }
    }

    public void BatteryColorMainSet(Color color)
    {
        batteryColorMain = color;
        BatteryBarsUpdate(batteryBarsLit, true);
    }

    // Shows (or hides) the "charge needed" state at the given fill.
    public void OverrideChargeNeeded(float amount, bool active)
    {
        chargeNeeded = active;
        chargeNeededAmount = amount;
        if (batteryBorderMain && active) batteryBorderMain.color = new Color(1f, 0.3f, 0.2f);
    }
}
