// Stand-in collector service worker: STOP_TASK sets the stored task's phase to stopped and replies
// {ok:true}. Chromium blocks a collector page opened before the extension loaded, so on start the
// worker reloads its own collector tabs.
chrome.runtime.onMessage.addListener((message, sender, reply) => {
  if (!message || message.type !== 'STOP_TASK') return false;
  chrome.storage.local.get('douyinCollectorTask').then(({douyinCollectorTask: task}) => {
    if (task) return chrome.storage.local.set({douyinCollectorTask: {...task, phase: 'stopped'}});
  }).then(() => reply({ok: true}), error => reply({ok: false, error: String(error)}));
  return true;
});
chrome.tabs.query({}).then(tabs => {
  for (const tab of tabs) if ((tab.url || tab.pendingUrl || '').startsWith(chrome.runtime.getURL('popup/workbench.html'))) chrome.tabs.reload(tab.id);
});
