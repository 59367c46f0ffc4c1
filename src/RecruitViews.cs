using System;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.UI;

namespace WeeklyHermit;

/// <summary>
/// A repeat card is shown as the hermit's own recruit cards are, with the unit's race and how
/// many of it the army already holds, so the recruit can be compared.
/// </summary>
internal static class RecruitCardPresentation
{
	internal static void Apply(UICardUnit card, UnitBase unit) => card.Show(unit, true);
}
/// <summary>
/// While enabled, the keyword dictionary of the reused merchant screen sits to the right of the
/// recruit cards; disabled, it goes back to where it was, so other uses of the screen see no change.
/// </summary>
internal sealed class RecruitCardSpacing : MonoBehaviour
{
	private const float Margin = 20f;
	private UIEffectKeywordDictionary keywords;
	private Vector3 home;
	internal void Bind(UIEffectKeywordDictionary dictionary)
	{
		keywords = dictionary;
		home = dictionary.transform.localPosition;
		if (enabled) OnEnable();
		else enabled = true;
	}
	/// <summary>
	/// This also runs when the screen shows again after a details view, with the cards it has then.
	/// </summary>
	private void OnEnable()
	{
		if (!keywords) return;
		float right = home.x;
		foreach (UICardUnit card in GetComponentsInChildren<UICardUnit>())
			right = Math.Max(right, card.transform.localPosition.x + card.width);
		keywords.transform.localPosition = new Vector3(right + Margin, home.y, home.z);
	}
	private void OnDisable()
	{
		if (keywords) keywords.transform.localPosition = home;
	}
}
/// <summary>
/// Gives the details view of a repeat card a Back button that calls ShowBackup, so ReturnToRecruit
/// selects the card's buy button. The details view is reused, so the footer removes itself as soon
/// as the view closes.
/// </summary>
internal sealed class RecruitDetailsFooter : MonoBehaviour
{
	private GameObject back;
	internal void Bind(OverlayManager overlays)
	{
		back = new GameObject("Back");
		back.transform.SetParent(transform);
		back.AddComponent<Button>().onClick.AddListener(overlays.ShowBackup);
	}
	private void OnDisable()
	{
		Destroy(back);
		Destroy(this);
	}
}
