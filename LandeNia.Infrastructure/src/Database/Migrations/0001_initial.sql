/*
 * First schema: every table and column the repositories read and write. Timestamps are ISO-8601
 * text, enums their names, booleans 0/1. assets_fts (rowid = assets.id) is kept in step with
 * assets by the triggers below; its tags column is filled by TagRepository.
 */
CREATE TABLE libraries (
    id INTEGER PRIMARY KEY,
    name TEXT NOT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE watched_folders (
    id INTEGER PRIMARY KEY,
    library_id INTEGER NOT NULL REFERENCES libraries(id) ON DELETE CASCADE,
    path TEXT NOT NULL,
    recursive INTEGER NOT NULL DEFAULT 1,
    enabled INTEGER NOT NULL DEFAULT 1,
    last_scan_at TEXT,
    created_at TEXT NOT NULL
);

CREATE TABLE assets (
    id INTEGER PRIMARY KEY,
    library_id INTEGER NOT NULL REFERENCES libraries(id) ON DELETE CASCADE,
    watched_folder_id INTEGER REFERENCES watched_folders(id) ON DELETE CASCADE,
    full_path TEXT NOT NULL UNIQUE,
    directory_path TEXT NOT NULL,
    file_name TEXT NOT NULL,
    extension TEXT NOT NULL,
    file_size INTEGER NOT NULL DEFAULT 0,
    created_at_fs TEXT,
    modified_at_fs TEXT,
    indexed_at TEXT NOT NULL,
    quick_hash TEXT,
    content_hash TEXT,
    mime_type TEXT,
    asset_type TEXT NOT NULL DEFAULT 'Unknown',
    width_px INTEGER,
    height_px INTEGER,
    width_units REAL,
    height_units REAL,
    units TEXT,
    page_count INTEGER,
    layer_count INTEGER,
    entity_count INTEGER,
    preview_status TEXT NOT NULL DEFAULT 'Pending',
    preview_key TEXT,
    metadata_status TEXT NOT NULL DEFAULT 'Pending',
    is_missing INTEGER NOT NULL DEFAULT 0,
    is_favorite INTEGER NOT NULL DEFAULT 0,
    rating INTEGER NOT NULL DEFAULT 0,
    last_opened_at TEXT,
    open_count INTEGER NOT NULL DEFAULT 0,
    custom_thumbnail TEXT,
    dxf_needs_cleaning INTEGER
);
CREATE INDEX ix_assets_library ON assets(library_id);
CREATE INDEX ix_assets_folder ON assets(watched_folder_id);
CREATE INDEX ix_assets_size ON assets(file_size);

CREATE VIRTUAL TABLE assets_fts USING fts5(file_name, full_path, tags, tokenize = 'unicode61 remove_diacritics 2');

CREATE TRIGGER assets_fts_insert AFTER INSERT ON assets BEGIN
    INSERT INTO assets_fts(rowid, file_name, full_path, tags) VALUES (new.id, new.file_name, new.full_path, '');
END;
CREATE TRIGGER assets_fts_update AFTER UPDATE OF file_name, full_path ON assets BEGIN
    UPDATE assets_fts SET file_name = new.file_name, full_path = new.full_path WHERE rowid = new.id;
END;
CREATE TRIGGER assets_fts_delete AFTER DELETE ON assets BEGIN
    DELETE FROM assets_fts WHERE rowid = old.id;
END;

CREATE TABLE tags (
    id INTEGER PRIMARY KEY,
    name TEXT NOT NULL,
    normalized_name TEXT NOT NULL UNIQUE,
    created_at TEXT NOT NULL
);

CREATE TABLE asset_tags (
    asset_id INTEGER NOT NULL REFERENCES assets(id) ON DELETE CASCADE,
    tag_id INTEGER NOT NULL REFERENCES tags(id) ON DELETE CASCADE,
    PRIMARY KEY (asset_id, tag_id)
);

CREATE TABLE collections (
    id INTEGER PRIMARY KEY,
    name TEXT NOT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE collection_assets (
    collection_id INTEGER NOT NULL REFERENCES collections(id) ON DELETE CASCADE,
    asset_id INTEGER NOT NULL REFERENCES assets(id) ON DELETE CASCADE,
    PRIMARY KEY (collection_id, asset_id)
);

CREATE TABLE categories (
    id INTEGER PRIMARY KEY,
    name TEXT NOT NULL,
    cover_asset_id INTEGER REFERENCES assets(id) ON DELETE SET NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

-- Keeps its rowid: the automatic cover is the earliest link (ORDER BY rowid).
CREATE TABLE category_assets (
    category_id INTEGER NOT NULL REFERENCES categories(id) ON DELETE CASCADE,
    asset_id INTEGER NOT NULL REFERENCES assets(id) ON DELETE CASCADE,
    PRIMARY KEY (category_id, asset_id)
);

CREATE TABLE recipes (
    id INTEGER PRIMARY KEY,
    asset_id INTEGER NOT NULL REFERENCES assets(id) ON DELETE CASCADE,
    name TEXT NOT NULL,
    material TEXT,
    machine TEXT,
    tool TEXT,
    power INTEGER NOT NULL DEFAULT 0,
    speed INTEGER NOT NULL DEFAULT 0,
    passes INTEGER NOT NULL DEFAULT 1,
    notes TEXT,
    photo_path TEXT,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
CREATE INDEX ix_recipes_asset ON recipes(asset_id);

CREATE TABLE settings (
    key TEXT PRIMARY KEY,
    value TEXT
);
