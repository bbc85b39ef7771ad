namespace Capture.Data;

/// <summary>Library.db の版上げ手順。Steps[v] は版 v から v+1 へ上げる SQL。</summary>
internal static class Schema
{
    public static IReadOnlyList<string> Steps { get; } =
    [
        // 版 1: 台帳・ファイル・版・タグ・OCR・全文索引
        """
        CREATE TABLE projects(project_id BLOB PRIMARY KEY, short_code TEXT, name TEXT, folder_name TEXT, created_utc INTEGER, updated_utc INTEGER);
        CREATE TABLE devices(device_id BLOB PRIMARY KEY, device_code TEXT, name TEXT, is_self INTEGER, replaced_by BLOB);
        CREATE TABLE roots(root_id INTEGER PRIMARY KEY, library_id BLOB UNIQUE, path TEXT, kind TEXT, is_protected INTEGER, last_seen_utc INTEGER);
        CREATE TABLE dirs(dir_id INTEGER PRIMARY KEY, root_id INTEGER, rel_path TEXT, UNIQUE(root_id, rel_path));
        CREATE TABLE captures(cid INTEGER PRIMARY KEY, capture_id BLOB UNIQUE, created_utc INTEGER, tz_offset_min INTEGER, updated_utc INTEGER,
            type TEXT, origin_device_id BLOB, project_id BLOB, classification INTEGER, width INTEGER, height INTEGER, file_state TEXT,
            capture_meta TEXT, title TEXT, description TEXT, source_app TEXT, source_title TEXT, dpi_scale REAL,
            is_starred INTEGER DEFAULT 0, current_version INTEGER DEFAULT 1, deleted_utc INTEGER);
        CREATE TABLE files(fid INTEGER PRIMARY KEY, cid INTEGER, version_no INTEGER, role TEXT, root_id INTEGER, dir_id INTEGER,
            file_name TEXT, size INTEGER, mtime_utc INTEGER, sha256 BLOB);
        CREATE TABLE versions(cid INTEGER, version_no INTEGER, parent_version INTEGER, image_fid INTEGER, created_utc INTEGER, device_id BLOB);
        CREATE TABLE change_log(entity TEXT, entity_id BLOB, op TEXT, fields TEXT, created_utc INTEGER, device_id BLOB);
        CREATE TABLE tags(tag_id INTEGER PRIMARY KEY, name TEXT, name_norm TEXT UNIQUE);
        CREATE TABLE capture_tags(tag_id INTEGER, cid INTEGER, UNIQUE(tag_id, cid));
        CREATE TABLE ocr(cid INTEGER, version_no INTEGER, lang TEXT, engine TEXT, text TEXT, words TEXT, created_utc INTEGER, UNIQUE(cid, version_no));
        CREATE TABLE sync_queue(cid INTEGER);
        CREATE TABLE integrity_log(kind TEXT, target TEXT, result TEXT, created_utc INTEGER);
        CREATE VIRTUAL TABLE capture_fts USING fts5(body, tokenize='trigram', content='', contentless_delete=1);
        """,
        // 版 2: 編集の版（編集データ・要約）、属性の改訂番号、照合日時
        """
        ALTER TABLE captures ADD COLUMN meta_rev INTEGER DEFAULT 0;
        ALTER TABLE files ADD COLUMN verified_utc INTEGER;
        ALTER TABLE versions ADD COLUMN edit_fid INTEGER;
        ALTER TABLE versions ADD COLUMN summary TEXT;
        """,
    ];
}
