// Stand-in export page. begin() turns the stored collector task into records (the CSV values in
// header order, the creator and its MS id) and plain metadata, kept as JSON text under a token;
// chunk() returns a slice of either text and release() drops it.
const columns = [['nickname', '昵称'], ['douyinId', '抖音号'], ['secUid', 'SEC_UID'], ['profileUrl', '主页链接'], ['parentSecUid', '来源博主'],
  ['profileSignature', '简介'], ['followerCount', '粉丝数'], ['recommendationStatus', '推荐状态'], ['recommendedVideoUrl', '推荐视频']];
const plainFields = ['schemaVersion', 'id', 'phase', 'sourceUrl', 'failures'];
const exports = new Map();
// The id after /user/ in the profile URL, else the stored secUid.
const msSecUid = creator => (/\/user\/([^/?#]+)/.exec(creator.profileUrl || '') || [])[1] || creator.secUid || '';
window.HubExport = {
  async begin() {
    const {douyinCollectorTask: task} = await chrome.storage.local.get('douyinCollectorTask');
    const results = task && Array.isArray(task.results) ? task.results : [];
    const records = results.map(creator => ({csv: columns.map(([field]) => creator[field] ?? ''), creator, msSecUid: msSecUid(creator)}));
    const metadata = Object.fromEntries(plainFields.filter(field => task && field in task).map(field => [field, task[field]]));
    const token = crypto.randomUUID();
    const texts = {records: JSON.stringify(records), metadata: JSON.stringify(metadata)};
    exports.set(token, texts);
    return {token, recordsLength: texts.records.length, metadataLength: texts.metadata.length, capturedAt: new Date().toISOString(),
      recordCount: records.length, csvHeaders: columns.map(([, header]) => header)};
  },
  chunk(token, part, offset, size) { return exports.get(token)[part].slice(offset, offset + size); },
  release(token) { return exports.delete(token); }
};
