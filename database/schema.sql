-- Schéma MariaDB de la base groupy (tables lues par GroupyContext).
-- Suppression depuis les écrans : l'expédition d'une prévente et les destinataires d'un message
-- partent avec elle (CASCADE) ; factures, messages et notes ne référencent la prévente que par son id.

CREATE TABLE utilisateur (
    id_user INT AUTO_INCREMENT PRIMARY KEY,
    email VARCHAR(255) NOT NULL UNIQUE,
    mot_de_passe VARCHAR(255) NOT NULL
);

CREATE TABLE vendeur (
    id_user INT PRIMARY KEY,
    FOREIGN KEY (id_user) REFERENCES utilisateur (id_user) ON DELETE CASCADE
);

CREATE TABLE client (
    id_user INT PRIMARY KEY,
    FOREIGN KEY (id_user) REFERENCES utilisateur (id_user) ON DELETE CASCADE
);

CREATE TABLE produit (
    id_produit INT AUTO_INCREMENT PRIMARY KEY,
    id_vendeur INT NOT NULL,
    nom VARCHAR(255) NULL,
    FOREIGN KEY (id_vendeur) REFERENCES vendeur (id_user)
);

CREATE TABLE stock (
    id INT AUTO_INCREMENT PRIMARY KEY,
    id_produit INT NOT NULL UNIQUE,
    stock_physique INT NOT NULL DEFAULT 0,
    stock_reserve INT NOT NULL DEFAULT 0,
    seuil_alerte INT NOT NULL DEFAULT 10,
    prix_achat DECIMAL(10,2) NULL,
    emplacement VARCHAR(100) NOT NULL DEFAULT '',
    date_creation DATETIME NOT NULL,
    date_modification DATETIME NOT NULL,
    FOREIGN KEY (id_produit) REFERENCES produit (id_produit)
);

CREATE TABLE mouvement_stock (
    id INT AUTO_INCREMENT PRIMARY KEY,
    id_produit INT NOT NULL,
    id_vendeur INT NOT NULL,
    type_mouvement VARCHAR(10) NOT NULL,
    quantite INT NOT NULL,
    stock_avant INT NOT NULL,
    stock_apres INT NOT NULL,
    motif VARCHAR(255) NOT NULL,
    motif_detaille TEXT NULL,
    date_mouvement DATETIME NOT NULL,
    FOREIGN KEY (id_produit) REFERENCES produit (id_produit),
    FOREIGN KEY (id_vendeur) REFERENCES vendeur (id_user)
);

CREATE TABLE prevente (
    id_prevente INT AUTO_INCREMENT PRIMARY KEY,
    id_produit INT NULL,
    quantite INT NOT NULL,
    prix_prevente INT NOT NULL,
    date_limite DATETIME NULL,
    statut_prevente TINYINT(1) NULL,
    updated_at DATETIME NULL,
    FOREIGN KEY (id_produit) REFERENCES produit (id_produit) ON DELETE SET NULL
);

CREATE TABLE expedition (
    id_expedition INT AUTO_INCREMENT PRIMARY KEY,
    id_prevente INT NOT NULL UNIQUE,
    statut VARCHAR(50) NULL,
    numero_tracking VARCHAR(100) NULL,
    FOREIGN KEY (id_prevente) REFERENCES prevente (id_prevente) ON DELETE CASCADE
);

CREATE TABLE facture (
    id_facture INT AUTO_INCREMENT PRIMARY KEY,
    numero_facture VARCHAR(50) NOT NULL,
    date_facture DATETIME NOT NULL,
    id_client INT NOT NULL,
    id_produit INT NOT NULL,
    id_prevente INT NOT NULL,
    quantite INT NOT NULL,
    prix_unitaire DECIMAL(10,2) NOT NULL,
    montant_ttc DECIMAL(10,2) NOT NULL,
    FOREIGN KEY (id_client) REFERENCES client (id_user),
    FOREIGN KEY (id_produit) REFERENCES produit (id_produit)
);

CREATE TABLE message (
    id_message INT AUTO_INCREMENT PRIMARY KEY,
    id_prevente INT NOT NULL,
    id_vendeur INT NOT NULL,
    titre VARCHAR(255) NULL,
    contenu TEXT NOT NULL,
    type_message VARCHAR(50) NOT NULL DEFAULT 'info',
    date_creation DATETIME NULL,
    date_modif DATETIME NULL,
    FOREIGN KEY (id_vendeur) REFERENCES vendeur (id_user)
);

CREATE TABLE message_client (
    id_message INT NOT NULL,
    id_client INT NOT NULL,
    lu TINYINT(1) NOT NULL DEFAULT 0,
    date_lu DATETIME NULL,
    PRIMARY KEY (id_message, id_client),
    FOREIGN KEY (id_message) REFERENCES message (id_message) ON DELETE CASCADE,
    FOREIGN KEY (id_client) REFERENCES client (id_user)
);

CREATE TABLE note_interne (
    id INT AUTO_INCREMENT PRIMARY KEY,
    id_prevente INT NOT NULL,
    id_vendeur INT NOT NULL,
    contenu TEXT NOT NULL,
    type_note VARCHAR(50) NULL,
    date_creation DATETIME NOT NULL,
    FOREIGN KEY (id_vendeur) REFERENCES vendeur (id_user)
);
