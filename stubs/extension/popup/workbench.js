// Stand-in collector page: #start-button sets the stored task's phase to running.
document.querySelector('#start-button').addEventListener('click', async () => {
  const {douyinCollectorTask: task = {schemaVersion: 9, id: 'task-' + Date.now(), results: [], failures: []}} = await chrome.storage.local.get('douyinCollectorTask');
  task.phase = 'running';
  await chrome.storage.local.set({douyinCollectorTask: task});
});
