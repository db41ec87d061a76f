using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using TMPro;
using Object = UnityEngine.Object;

/// <summary>
/// Einzelner Eintrag in der Collab-Liste. Bindet entweder einen Klon
/// – oder BindAsYou: den einmaligen, eigenen Eintrag.
/// Ziehen auf die Karte platziert den Klon bzw. den eigenen Eintrag dort;
/// Loslassen außerhalb der Karte tut nichts. Der Drag zeichnet einen Geist.
/// </summary>
public class CollabListEntry : MonoBehaviour,
    IBeginDragHandler, IDragHandler, IEndDragHandler
{
    [Header("Anzeige")]
    [SerializeField] private TMP_Text nameText;
    [SerializeField] private UnityEngine.UI.RawImage preview;

    private Collab collab;
    private bool isYou;
    private LocalizedString youLabel;

    private DragGhost ghost;

    /// <summary>Gescrollter Ancestor, falls der Drag beim Start vertikal war.</summary>
    private UnityEngine.UI.ScrollRect listScroll;
    private bool dragScrollsList;
    private bool dragBlocked;

    public void Bind(Collab data)
    {
        RenrirenTextStyle.ApplyToHierarchy(gameObject);
        collab = data;
        isYou = false;
        if (nameText != null) nameText.text = data.Name;
    }

    /// <summary>The-You-Eintrag: „DU" statt eines Klon-Namens.</summary>
    public void BindAsYou()
    {
        RenrirenTextStyle.ApplyToHierarchy(gameObject);
        isYou = true;
        // Cleared so a reused entry can never take the clone path in OnEndDrag.
        collab = null;
        RawImageUtil.SetTexture(preview, RawImageUtil.LoadCachedTexture(RawImageUtil.PersonIconResourceName));
        if (preview != null) preview.color = Color.black;
        if (nameText != null) nameText.color = Color.black;
        youLabel = new LocalizedString("UI", "you");
        // LocalizedString raises StringChanged on subscription and again on every locale change.
        // It is unsubscribed in OnDestroy.
        youLabel.StringChanged += OnYouLabelChanged;
    }

    /// <summary>Setzt die Vorschau – gerendert vom CollabPreviewStudio.</summary>
    public void SetPreviewTexture(Texture texture)
    {
        RawImageUtil.SetTexture(preview, texture);
    }

    private void OnYouLabelChanged(string value)
    {
        if (nameText != null) nameText.text = value;
    }

    private void OnDestroy()
    {
        if (youLabel != null) youLabel.StringChanged -= OnYouLabelChanged;
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        // Reached only before Bind or BindAsYou has run. Both flags stay false and no ghost
        // exists, so OnEndDrag finds nothing to drop.
        if (collab == null && !isYou) return;
        listScroll = GetComponentInParent<UnityEngine.UI.ScrollRect>();
        // Ein überwiegend vertikaler Drag rollt die Liste innerhalb der ScrollView –
        // alle anderen Drags werden zum Geist-Drag.
        dragScrollsList = listScroll != null
                          && Mathf.Abs(eventData.delta.y) > Mathf.Abs(eventData.delta.x);
        // The mode is chosen once, from the first delta, and holds for the whole gesture until
        // OnEndDrag. A drag that starts vertically never becomes a ghost drag.
        if (dragScrollsList)
        {
            // This entry takes the drag events itself, so the surrounding ScrollRect only scrolls
            // if they are passed on to it by hand.
            listScroll.OnBeginDrag(eventData);
            return;
        }
        // Im Tutorial-Ablauf ist Ziehen nur an den dafür aktiven Schritten erlaubt
        // (das Rollen der Liste kommt VOR diesem Guard: es bewegt nichts).
        if (!isYou && !RENRIRENTutorialFlowController.CollabDragAllowed)
        {
            // The You entry is exempt from the tutorial guard. This flag keeps OnDrag and
            // OnEndDrag from moving a ghost or dropping anything until the gesture ends.
            dragBlocked = true;
            return;
        }
        ghost = DragGhost.Create(this, 0.7f);
        ghost?.Move(eventData.position);
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (dragScrollsList)
        {
            listScroll.OnDrag(eventData);
            return;
        }
        if (dragBlocked) return;
        ghost?.Move(eventData.position);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (dragScrollsList)
        {
            listScroll.OnEndDrag(eventData);
            // Reset here so the next drag picks its mode fresh.
            dragScrollsList = false;
            return;
        }
        if (dragBlocked)
        {
            dragBlocked = false;
            return;
        }
        // The ghost is removed before the map checks, so it also vanishes when dropped outside the
        // map or when no MapController exists.
        ghost?.Destroy();
        ghost = null;

        var mgr = MapController.Instance;
        if (mgr == null) return;

        // Nur über der Karte platzieren – anderswo loslassen tut nichts.
        if (!mgr.IsOverMap(eventData.position)) return;

        if (isYou) mgr.DropYouOnMap(eventData.position);
        else if (collab != null) mgr.DropCollabOnMap(collab, eventData.position);
    }
}
