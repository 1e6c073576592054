/*
 * Lets a context menu clear and later restore the background of the page element that was
 * right-clicked. The injected script records the target and a fresh token on every contextmenu
 * event. ReadAsync fetches the status for the menu, and ApplyAsync sends remove, restore or reset
 * along with the token read earlier, so the script refuses the action if another right-click has
 * since replaced the target.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CefSharp;
namespace BroadcastBrowser.App;
/// <summary>
/// Mirrors the object returned by the script's status(); Count is the number of elements whose
/// backgrounds are currently removed.
/// </summary>
sealed record BackgroundMenuState(string? Token,bool Modified,bool Removable,int Count);
static class ElementBackgrounds{
	/// <summary>
	/// Installs once per page through a global symbol key. Remove saves the element's inline
	/// background values and priorities, whether it had a style attribute, and its marker
	/// attribute, then forces both properties with !important. Restore puts these back exactly.
	/// Reset restores every edited element and skips the token check.
	/// </summary>
	internal const string InstallScript="""
	(() => {
		const key = Symbol.for('BroadcastBrowser.elementBackgrounds');
		if (window[key]) return;
		const edits = new Map();
		const marker = 'data-broadcast-browser-background-removed';
		const properties = ['background-color', 'background-image'];
		let target = null;
		let token = null;
		const documentId = Date.now().toString(36) + Math.random().toString(36);
		let nextTarget = 0;
		window.addEventListener('contextmenu', event => {
			target = event.composedPath().find(node => node instanceof Element) || null;
			token = documentId + ':' + (++nextTarget);
		}, true);
		function restore(element) {
			const saved = edits.get(element);
			if (!saved) return;
			for (const [property, value, priority] of saved.styles) {
				if (value) element.style.setProperty(property, value, priority);
				else element.style.removeProperty(property);
			}
			if (!saved.hadStyle && element.getAttribute('style') === '') element.removeAttribute('style');
			if (saved.marker === null) element.removeAttribute(marker);
			else element.setAttribute(marker, saved.marker);
			edits.delete(element);
		}
		window[key] = {
			status() {
				const valid = target?.isConnected && target.style;
				const style = valid ? getComputedStyle(target) : null;
				const modified = !!valid && edits.has(target);
				const transparent = !style || style.backgroundColor === 'transparent'
					|| /^rgba\([^)]*,\s*0(?:\.0+)?\s*\)$/.test(style.backgroundColor);
				return { Token: token, Modified: modified,
					Removable: !!valid && !modified && (!transparent || style.backgroundImage !== 'none'),
					Count: edits.size };
			},
			apply(action, expectedToken) {
				if (action === 'reset') {
					for (const element of [...edits.keys()]) restore(element);
					return true;
				}
				if (!target?.isConnected || !target.style || token !== expectedToken) return false;
				if (action === 'restore') {
					restore(target);
					return true;
				}
				if (action !== 'remove' || edits.has(target)) return false;
				edits.set(target, {
					styles: properties.map(p => [p, target.style.getPropertyValue(p), target.style.getPropertyPriority(p)]),
					hadStyle: target.hasAttribute('style'), marker: target.getAttribute(marker)
				});
				target.setAttribute(marker, 'true');
				target.style.setProperty('background-color', 'transparent', 'important');
				target.style.setProperty('background-image', 'none', 'important');
				return true;
			}
		};
	})();
	""";
	/// <summary>
	/// Returns null when evaluation fails or exceeds one second, and also when the script is
	/// absent, because the expression then stringifies null.
	/// </summary>
	internal static async Task<BackgroundMenuState?> ReadAsync(IFrame frame){JavascriptResponse response=await frame.EvaluateScriptAsync("JSON.stringify(window[Symbol.for('BroadcastBrowser.elementBackgrounds')]?.status() ?? null)",timeout:TimeSpan.FromSeconds(1));return response.Success&&response.Result is string json?JsonSerializer.Deserialize<BackgroundMenuState>(json):null;}
	/// <summary>
	/// Action and token are embedded as JSON literals so they arrive quoted and escaped; the result
	/// is true only when the script itself returned true.
	/// </summary>
	internal static async Task<bool> ApplyAsync(IFrame frame,string action,string? token){JavascriptResponse response=await frame.EvaluateScriptAsync($"window[Symbol.for('BroadcastBrowser.elementBackgrounds')]?.apply({JsonSerializer.Serialize(action)}, {JsonSerializer.Serialize(token)}) === true");return response.Success&&response.Result is true;}
}
