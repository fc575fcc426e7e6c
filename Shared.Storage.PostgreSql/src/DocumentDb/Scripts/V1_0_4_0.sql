create index IX_Document_DocumentType_IndexValue on Document (DocumentType, IndexValue);
create index IX_Document_DocumentType_Owner on Document (DocumentType, Owner);
