// Stand-in collector service worker: STOP_TASK sets the stored task's phase to stopped and replies
// {ok:true}.
chrome.runtime.onMessage.addListener((message, sender, reply) => {
  if (!message || message.type !== 'STOP_TASK') return false;
  chrome.storage.local.get('douyinCollectorTask').then(({douyinCollectorTask: task}) => {
    if (task) return chrome.storage.local.set({douyinCollectorTask: {...task, phase: 'stopped'}});
  }).then(() => reply({ok: true}), error => reply({ok: false, error: String(error)}));
  return true;
});
